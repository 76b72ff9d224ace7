// Stand-in for the Valvavan SDK: only the types and members that Valvavan.CSRBLE and its example use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Valvavan.SDK.Communication;
using Valvavan.SDK.Communication.BLE;
using Valvavan.SDK.Communication.Connection;
using Valvavan.SDK.Communication.Device.Exchange;

namespace Valvavan.SDK.Communication
{
  public enum ConnectionState { Disconnected, Connected }

  public enum DeviceConnectionType { BLE }

  public enum ValvavanErrorCode { AdapterHardwareIssue }

  public class ValvavanException(ValvavanErrorCode errorCode) : Exception(errorCode.ToString())
  {
    public ValvavanErrorCode ErrorCode { get; } = errorCode;
  }

  public record ConnectionId(string Id);
}

namespace Valvavan.SDK.Communication.Interfaces
{
  public interface IConnectionController
  {
    IBleConnection Connection { get; }
  }

  public interface IBleConnection
  {
    event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;
    event EventHandler<PacketReceivedEventArgs> PacketReceived;
    event EventHandler<PduSizeChangedEventArgs> PduSizeChanged;
    string DeviceName { get; }
    string DeviceMac { get; }
    bool IsConnected { get; }
    ushort PduSize { get; }
    bool IsBoot();
    Task Connect();
    Task Disconnect();
    Task Send(byte[] data);
  }

  public interface IBleConnectionManager
  {
    event EventHandler<DiscoveredDeviceAddedEventArgs> DiscoveredDeviceAdded;
    event EventHandler<DiscoveredDeviceRemovedEventArgs> DiscoveredDeviceRemoved;
    event EventHandler<DeviceBondingPasskeyRequestedEventArgs> DeviceBondingPasskeyRequested;
    event EventHandler AdapterStateChanged;
    IReadOnlyCollection<IConnectionController> ConnectionControllers { get; }
    Task<IConnectionController> AddConnection(string name, string discoveredDeviceId);
    Task Disconnect(IConnectionController controller);
    Task RemoveConnection(IConnectionController controller);
    Task Start();
    Task Stop();
    Task Restart();
    void SetDeviceBondingPasskey(ulong token, uint passkey);
  }
}

namespace Valvavan.SDK.Communication.Logging
{
  public enum LogErrorSeverity { Debug }

  public class Logger
  {
    public void WriteDebugLine(string message, LogErrorSeverity severity)
    {
      System.Diagnostics.Debug.WriteLine($"[{severity}] {message}");
    }
  }
}

namespace Valvavan.SDK.Communication.Connection
{
  using Valvavan.SDK.Communication.Interfaces;

  public record ConnectionController(IBleConnection Connection) : IConnectionController;

  public record ControllerAddedEventArgs(IConnectionController Controller);

  public record ControllerRemovedEventArgs(IConnectionController Controller);
}

namespace Valvavan.SDK.Communication.Utils
{
  public static class BleUtils
  {
    // "001122AABBCC" -> "00:11:22:AA:BB:CC"
    public static string ConnectionIdToMac(string id)
    {
      return string.Join(":", Enumerable.Range(0, id.Length / 2).Select(i => id.Substring(i * 2, 2)));
    }
  }

  public struct AtomicBool
  {
    private int _value;

    public static implicit operator AtomicBool(bool value) { return new AtomicBool { _value = value ? 1 : 0 }; }

    public bool TryTransitionFalseToTrue() { return Interlocked.CompareExchange(ref _value, 1, 0) == 0; }
  }
}

namespace Valvavan.SDK.Communication.BLE
{
  public record AdvertismentReceivedEventArgs(string Name, string DiscoveredDeviceId, sbyte Rssi);

  public record DiscoveredDeviceAddedEventArgs(string Name, string DiscoveredDeviceId, sbyte Rssi);

  public record DiscoveredDeviceRemovedEventArgs;

  public record DeviceBondingPasskeyRequestedEventArgs(ConnectionId ConnectionId, ulong Token);
}

namespace Valvavan.SDK.Communication.Device.Exchange
{
  public record ConnectionStateChangedEventArgs(ConnectionState State);

  public record PacketReceivedEventArgs(byte[] Data);

  public record PduSizeChangedEventArgs(ushort PduSize);
}
