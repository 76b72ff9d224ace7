/*
 * Bridges a native Bluetooth LE library to the managed connection interfaces. BleConnectionManager
 * drives the native adapter (scan start and stop, reset, passkey entry) and keeps a registry of
 * connection controllers keyed by 64-bit device address. BleConnection wraps one native device
 * pointer, tracks its connection state and turns characteristic notifications into packets. Native
 * code calls the internal on... methods, which never raise managed events directly: they build
 * small wrapper objects from the two trailing namespaces and queue their Invoke with Task.Run, so
 * subscriber code and task continuations run on the thread pool rather than on the native callback
 * thread.
 */
using Valvavan.SDK.Communication;
using Valvavan.SDK.Communication.Interfaces;
using Valvavan.SDK.Communication.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading.Tasks;
using Valvavan.SDK.Communication.Connection;
using Valvavan.SDK.Communication.Utils;
using Valvavan.SDK.Communication.BLE;
using Valvavan.SDK.Communication.Device.Exchange;
using XBTLib;
using XBTLib.Internal;
using BleConnectionInvokeWrappers;
using BleConnectionManagerInvokeWrappers;

namespace Valvavan.CsrBLE
{
  static partial class NativeMethods
  {
    /// <summary>
    /// Cdecl entry points of the native library; each takes raw pointers into native structures, so
    /// callers must pass pointers that have not yet been removed or freed.
    /// </summary>
    [DllImport("XBT.dll", CallingConvention = CallingConvention.Cdecl)]
    public extern unsafe static void AdapterStart(XBluetoothLEAdapter* adapter, XBluetoothLEScannerBase* listener);

    [DllImport("XBT.dll", CallingConvention = CallingConvention.Cdecl)]
    public extern unsafe static void AdapterStop(XBluetoothLEAdapter* adapter, XBluetoothLEScannerBase* listener);

    [DllImport("XBT.dll", CallingConvention = CallingConvention.Cdecl)]
    public extern unsafe static void DeviceConnect(XBluetoothLEDevice* device);

    /// <summary>
    /// Every call in this document passes 0 for option.
    /// </summary>
    [DllImport("XBT.dll", CallingConvention = CallingConvention.Cdecl)]
    public extern unsafe static void DeviceDisconnect(XBluetoothLEDevice* device, int option);

    [DllImport("XBT.dll", CallingConvention = CallingConvention.Cdecl)]
    public extern unsafe static void DeviceReconnect(XBluetoothLEDevice* device);

    [DllImport("XBT.dll", CallingConvention = CallingConvention.Cdecl)]
    public extern unsafe static void DeviceRemove(XBluetoothLEDevice* device);

    [DllImport("XBT.dll", CallingConvention = CallingConvention.Cdecl)]
    public extern unsafe static void ResetDevice(Host* host);

    [DllImport("XBT.dll", CallingConvention = CallingConvention.Cdecl)]
    public extern unsafe static void SMPPassKeyEntry(SMPClient* smp, uint key);

    /// <summary>
    /// Marshalled as a one-byte bool rather than the default four-byte Win32 BOOL, so the native
    /// function must return a single byte.
    /// </summary>
    [DllImport("XBT.dll", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public extern unsafe static bool IsAdapterAvailable();

    /// <summary>
    /// Frees native memory; the caller supplies the allocation size, e.g. remove() passes 8 for a
    /// connection's callback block.
    /// </summary>
    [DllImport("XBT.dll", CallingConvention = CallingConvention.Cdecl)]
    public extern unsafe static void Delete(void* pointer, uint size);
  }

  public sealed partial class BleConnectionManager : Logger, IBleConnectionManager
  {
    //Native adapter
    private unsafe XBluetoothLEAdapter* _adapter;

    //Callbacks for C++ scanner and others must have static storage or they will be GCed
    private unsafe BleConnectionManagerUnmanagedCallbacks* _unmanagedCallbacks;

    //Registry of connections
    private readonly ConcurrentDictionary<ulong, IConnectionController> _controllers;

    // List of device awaiters ordered by the time of request
    private readonly List<PasskeyEntryAwaiterDesc> _passkeyEntryAwaiters;

    // List of scan results received
    private readonly List<ScanResultRecord> _scanResultRecords;

    private readonly Random _random;

    /// <summary>
    /// Invokes callback on Task, unless specified otherwise in unsafe constructor
    /// </summary>
    private void invokeAsyncAdvertismentReceived(string name, string discoveredDeviceId, sbyte rssi)
    {
      // Queuing the wrapper's Invoke lets the native scanner callback return at once, so event
      // handlers never block it; GC.KeepAlive keeps this manager reachable until the queuing call
      // has finished.
      Task.Run(new AdvertismentReceivedInvokeWrapper(this, name, discoveredDeviceId, rssi).Invoke);
      GC.KeepAlive(this);
    }

    /// <summary>
    /// Invokes callback on Task, unless specified otherwise in unsafe constructor
    /// </summary>
    private void invokeAsyncDiscoveredDeviceAdded(string name, string discoveredDeviceId, sbyte rssi)
    {
      Task.Run(new DiscoveredDeviceAddedInvokeWrapper(this, name, discoveredDeviceId, rssi).Invoke);
      GC.KeepAlive(this);
    }

    /// <summary>
    /// Invokes callback on Task, unless specified otherwise in unsafe constructor
    /// </summary>
    private void invokeAsyncConnectionAdded(IConnectionController controller)
    {
      // Each event is queued as its own thread-pool task, so two events queued close together can
      // reach subscribers in either order, e.g. ControllerRemoved before ControllerAdded.
      Task.Run(new ConnectionAddedInvokeWrapper(this, controller).Invoke);
      GC.KeepAlive(this);
    }

    /// <summary>
    /// Invokes callback on Task, unless specified otherwise in unsafe constructor
    /// </summary>
    private void invokeAsyncConnectionRemoved(IConnectionController controller)
    {
      Task.Run(new ConnectionRemovedInvokeWrapper(this, controller).Invoke);
      GC.KeepAlive(this);
    }

    /// <summary>
    /// Invokes callback on Task, unless specified otherwise in unsafe constructor
    /// </summary>
    private void invokeAsyncSetTaskResult(TaskCompletionSource<IConnectionController> completionSource, IConnectionController controller)
    {
      // Completing the AddConnection task on a pool thread means awaiting continuations start
      // there and not inside the native callback that produced the controller.
      Task.Run(new BleConnectionManagerInvokeWrappers.SetTaskResultInvokeWrapper(completionSource, controller).Invoke);
      GC.KeepAlive(this);
    }

    /// <summary>
    /// Callback from unsafe code on controller availability changed
    /// </summary>
    internal void onControllerStateChanged(bool available)
    {
      // The availability flag is only logged; AdapterStateChanged carries empty arguments, so
      // subscribers must query the state themselves, for example through CheckAdapterAvailability.
      WriteDebugLine(available ? "Controller connected" : "Controller unavailable", LogErrorSeverity.Debug);
      Task.Run(invokeAdapterStateChanged);
      GC.KeepAlive(this);
    }

    /// <summary>
    /// Internal reference for the callback
    /// </summary>
    internal void invokeAdvertismentReceived(string name, string discoveredDeviceId, sbyte rssi)
    {
      // The null-conditional invoke reads the delegate once, so an unsubscription racing with this
      // call cannot cause a null reference.
      AdvertismentReceived?.Invoke(this, new AdvertismentReceivedEventArgs(name, discoveredDeviceId, rssi));
    }

    /// <summary>
    /// Internal reference for the callback
    /// </summary>
    internal void invokeDiscoveredDeviceAdded(string name, string discoveredDeviceId, sbyte rssi)
    {
      DiscoveredDeviceAdded?.Invoke(this, new DiscoveredDeviceAddedEventArgs(name, discoveredDeviceId, rssi));
    }

    /// <summary>
    /// Internal reference for the callback
    /// </summary>
    internal void invokeConnectionAdded(IConnectionController controller)
    {
      ControllerAdded?.Invoke(this, new ControllerAddedEventArgs(controller));
    }

    /// <summary>
    /// Internal reference for the callback
    /// </summary>
    internal void invokeConnectionRemoved(IConnectionController controller)
    {
      ControllerRemoved?.Invoke(this, new ControllerRemovedEventArgs(controller));
    }

    /// <summary>
    /// Internal reference for the callback
    /// </summary>
    internal void invokeAdapterStateChanged()
    {
      AdapterStateChanged?.Invoke(this, new EventArgs());
    }

    //IBleConnectionManager interface properties
    public byte Id { get { return 1; } }

    public IReadOnlyCollection<IConnectionController> ConnectionControllers 
    { 
      get {
        // Returns the registry's controllers without their address keys.
        var ret = (IReadOnlyCollection<IConnectionController>)_controllers.Values;
        GC.KeepAlive(this);
        return ret;
      } 
    }

    public bool SupportsDiscoveryAndDeviceManagement { get { return true; } }


    //IBleConnectionManager public methods
    public Task Disconnect(IConnectionController controller)
    {
      // Only works with one realization of IBleConnection
      if (controller.Connection.GetType() != typeof(BleConnection))
        throw new ArgumentException("invalid connection object");

      ((BleConnection)controller.Connection).Disconnect();

      // The native disconnect is only requested here; the Disconnected state arrives later through
      // onConnectionStateChanged, so awaiting this task does not wait for the link to drop.
      var ret = Task.CompletedTask;
      GC.KeepAlive(this);
      return ret;
    }

    public Task RemoveConnection(IConnectionController controller)
    {
      ulong address;
      IConnectionController ignore = null;

      // Only works with one realization of IBleConnection
      if (controller.Connection.GetType() != typeof(BleConnection))
        throw new ArgumentException("invalid connection object");

      // The device address is the registry key, so it decides which entry is removed.
      address = ((BleConnection)controller.Connection).getAddress();

      // Only the call whose TryRemove succeeds frees the native device and raises
      // ControllerRemoved; a second call for the same controller finds no entry and does nothing.
      if (_controllers.TryRemove(address, out ignore))
      {
        ((BleConnection)controller.Connection).remove();
        invokeAsyncConnectionRemoved(controller);
      }

      var ret = Task.CompletedTask;
      GC.KeepAlive(this);
      return ret;
    }

    public Task DeleteBond(ConnectionId connectionId)
    {
      ulong address = 0;

      // The Id is parsed as plain hexadecimal digits, e.g. "1A2B3C4D5E6F" gives 0x1A2B3C4D5E6F; a
      // "0x" prefix, colon separators or more than 16 digits fail the parse and throw
      // ArgumentException.
      if (!ulong.TryParse(connectionId.Id, NumberStyles.HexNumber, null, out address))
        throw new ArgumentException("invalid deviceId");

      GC.KeepAlive(this);
      return DeleteBond(address);
    }

    public Task DeleteBond(IConnectionController controller)
    {
      // Only works with one realization of IBleConnection
      if (controller.Connection.GetType() != typeof(BleConnection))
        throw new ArgumentException("invalid connection object");

      // Both DeleteBond overloads reduce their input to the same 64-bit address before forwarding
      // to the address overload.
      ulong address = ((BleConnection)controller.Connection).getAddress();

      GC.KeepAlive(this);
      return DeleteBond(address);
    }

    public unsafe Task Start()
    {
      // The field is read once into a local so the null check and the address taken of its scanner
      // member use the same pointer.
      BleConnectionManagerUnmanagedCallbacks* callbacks = _unmanagedCallbacks;

      // When no callback block exists, null is passed as the listener.
      NativeMethods.AdapterStart(_adapter, callbacks != null ? &callbacks->scanner : null);

      var ret = Task.CompletedTask;
      GC.KeepAlive(this);
      return ret;
    }

    public unsafe Task Stop()
    {
      BleConnectionManagerUnmanagedCallbacks* callbacks = _unmanagedCallbacks;

      // Uses the same listener argument as Start, so the native adapter sees the matching start
      // and stop pair.
      NativeMethods.AdapterStop(_adapter, callbacks != null ? &callbacks->scanner : null);
      // The scan result list is locked on itself; clearing it here means the next Start begins
      // with no remembered addresses.
      lock (_scanResultRecords)
        _scanResultRecords.Clear();

      var ret = Task.CompletedTask;
      GC.KeepAlive(this);
      return ret;
    }

    public unsafe Task Restart()
    {
      // The host pointer and the flag byte are located at fixed byte offsets inside the native
      // adapter, so these offsets depend on the native structure layout; the byte is set to 1
      // before ResetDevice so the reset call already sees it.
      var host = (Host*)((byte*)_adapter + 28);
      *(((byte*)host) + 1219) = 1;

      NativeMethods.ResetDevice(host);

      var ret = Task.CompletedTask;
      GC.KeepAlive(this);
      return ret;
    }

    public unsafe void SetDeviceBondingPasskey(ulong token, uint passkey)
    {
      XBluetoothLEDevice* device = null;

      lock (_passkeyEntryAwaiters)
      {
        // Walks from newest to oldest and removes every awaiter with the token; going backwards
        // keeps indexes valid across RemoveAt. With entries [A(5), B(7), C(5)] and token 5, C then
        // A are removed and device ends as A, the oldest match. An unknown token sends nothing.
        for (var i = _passkeyEntryAwaiters.Count - 1; i >= 0; i--)
        {
          var desc = _passkeyEntryAwaiters[i];
          if (desc.token == token)
          {
            device = desc.device;
            _passkeyEntryAwaiters.RemoveAt(i);
          }
        }
      }

      if (device != null)
        NativeMethods.SMPPassKeyEntry((SMPClient*)((byte*)device + 32), passkey);
      GC.KeepAlive(this);
    }

    // IBleConnectionManager public events
    public event EventHandler<ControllerAddedEventArgs> ControllerAdded;
    public event EventHandler<ControllerRemovedEventArgs> ControllerRemoved;
    public event EventHandler<AdvertismentReceivedEventArgs> AdvertismentReceived;
    public event EventHandler<DiscoveredDeviceAddedEventArgs> DiscoveredDeviceAdded;
    public event EventHandler<DiscoveredDeviceRemovedEventArgs> DiscoveredDeviceRemoved;
    public event EventHandler AdapterStateChanged;

    //Context for OOB bonding requests awaiter
    private struct PasskeyEntryAwaiterDesc
    {
      /// <summary>
      /// Native device waiting for a passkey; its token lets SetDeviceBondingPasskey match the
      /// application's answer to this request.
      /// </summary>
      public unsafe XBluetoothLEDevice* device;
      public ulong token; //Per-request guard
    };

    private struct ScanResultRecord
    {
      /// <summary>
      /// One record per scanned address; Stop empties the whole list.
      /// </summary>
      public ulong address;
      public bool scanResponseReceived;
      public bool alreadyReturned;
    }

    public static bool CheckAdapterAvailability()
    {
      // Static, so availability can be checked before any manager exists.
      return NativeMethods.IsAdapterAvailable();
    }
  }

  public partial class BleConnection : IBleConnection
  {
    // Managed callbacks for C++ classes must have static storage or they will be gc'ed
    private unsafe BleConnectionUnmanagedCallbacks* _unmanagedCallbacks;

    // Default low-level connection object
    private unsafe XBluetoothLEDevice* _device;

    // Boot flag. Filled during services discovery/initialization.
    private bool _isBoot;
    private string _deviceName;
    private ConnectionId _connectionId;

    /// <summary>
    /// Written by invokeAsyncConnectionStateChanged on native callback threads and read by
    /// IsConnected and State without a lock.
    /// </summary>
    private ConnectionState _state;
    private ushort _pduSize;

    //CSR extra service, by the moment assume it's unique 
    private ushort _characteristicHandle;

    // Guards GATT initialization from being started more than once per established connection
    private AtomicBool _connectionEstablished;

    /// <summary>
    /// Starts GATT initialization once per established connection
    /// </summary>
    private void tryStartGATTInitialization()
    {
      // TryTransitionFalseToTrue succeeds only for the first caller until the flag is reset to
      // false, so GATT initialization starts once per established link.
      if (_connectionEstablished.TryTransitionFalseToTrue())
        startGATTInitialization();
    }

    /// <summary>
    /// Invokes callback on Task
    /// </summary>
    private void invokeAsyncSetTaskResult(TaskCompletionSource<object> completionSource)
    {
      Task.Run(new BleConnectionInvokeWrappers.SetTaskResultInvokeWrapper(completionSource).Invoke);
      GC.KeepAlive(this);
    }

    private void invokeAsyncSetTaskException(TaskCompletionSource<object> completionSource, Exception exception)
    {
      // Fails the pending GATT task with the given exception on a pool thread.
      Task.Run(new SetTaskExceptionInvokeWrapper(completionSource, exception).Invoke);
      GC.KeepAlive(this);
    }

    /// <summary>
    /// Invokes callback on Task, unless specified otherwise in unsafe constructor
    /// </summary>
    private void invokeAsyncConnectionStateChanged(ConnectionState state)
    {
      // Setting _state before queueing makes IsConnected and State report the new value at once,
      // even before handlers have run.
      _state = state; //Pre-updates internal state to correctly handle asynchronous requests
      Task.Run(new ConnectionStateChangedInvokeWrapper(this, state).Invoke);
      GC.KeepAlive(this);
    }

    /// <summary>
    /// Invokes callback on Task, unless specified otherwise in unsafe constructor
    /// </summary>
    private void invokeAsyncPacketReceived(byte[] data)
    {
      Task.Run(new PacketReceivedInvokeWrapper(this, data).Invoke);
      GC.KeepAlive(this);
    }

    /// <summary>
    /// Internal unsafe method used when the connection should've be ommited
    /// </summary>
    internal unsafe void remove()
    {
      BleConnectionUnmanagedCallbacks* callbacks;

      // Disconnects, then removes the native device, then releases the callbacks and frees their
      // 8-byte block; nulling both fields afterwards makes a second call do nothing.
      if (_device != null)
      {
        NativeMethods.DeviceDisconnect(_device, 0);
        NativeMethods.DeviceRemove(_device);

        callbacks = _unmanagedCallbacks;
        if (callbacks != null)
        {
          UnmanagedCallbacksHelpers.release(callbacks);
          NativeMethods.Delete(callbacks, 8u);
        }

        _device = null;
        _unmanagedCallbacks = null;
      }
    }

    /// <summary>
    /// Tries to reconnect if GATT session was aborted
    /// </summary>
    internal unsafe void reconnect()
    {
      // Reuses the same native device, so it is only meaningful before remove() has cleared
      // _device.
      NativeMethods.DeviceReconnect(_device);
      GC.KeepAlive(this);
    }

    /// <summary>
    /// Callback from unsafe code on connection status changed
    /// </summary>
    internal void onConnectionStateChanged(XBluetoothConnectionState state)
    {
      switch (state)
      {
        // Clearing the guard lets the next Connected notification start GATT initialization again;
        // resetting the handle to 0 stops notifications from being matched to the old
        // characteristic.
        case XBluetoothConnectionState.Disconnected:
          _connectionEstablished = false;

          invokeAsyncConnectionStateChanged(ConnectionState.Disconnected);

          _characteristicHandle = 0;
          break;

        // Link-up only starts GATT initialization; Connected is reported to users later, when
        // bonding completes.
        case XBluetoothConnectionState.Connected:
          if (_connectionEstablished.TryTransitionFalseToTrue())
            startGATTInitialization();
          break;

        case XBluetoothConnectionState.Connecting:
        case XBluetoothConnectionState.Disconnecting:
        default:
          break;
      }
    }

    /// <summary>
    /// Callback from unsafe code on bonding status changed
    /// </summary>
    internal void onBondStateChanged(XBluetoothBondState state)
    {
      // The only place shown that reports Connected, so IsConnected becomes true after bonding
      // rather than at link-up.
      if (state == XBluetoothBondState.Bonded)
        invokeAsyncConnectionStateChanged(ConnectionState.Connected);
    }

    /// <summary>
    /// Callback from unsafe code on characteristic incoming notification
    /// </summary>
    internal unsafe void onGATTCharacteristicNotification(ushort handle, void* data, byte size)
    {
      // Notifications on any other handle are dropped.
      if (handle == _characteristicHandle)
      {
        // The size is a byte, so a packet holds 0 to 255 bytes; a size of 0 still raises
        // PacketReceived with an empty array.
        var ret = new byte[size];

        // Copying into a managed array before queueing means the pool thread never reads the
        // native pointer.
        Marshal.Copy((IntPtr)data, ret, 0, size);

        invokeAsyncPacketReceived(ret);
      }
    }

    /// <summary>
    /// Callback from unsafe code on characteristic value confirmation received after write operation
    /// </summary>
    internal unsafe void onCharacteristicValueWritten(bool success, void* context)
    {
      // The context is a GCHandle to the write request's TaskCompletionSource; it is freed here,
      // so each write must get exactly one confirmation.
      GCHandle gcHandle = GCHandle.FromIntPtr((IntPtr)context);
      TaskCompletionSource<object> tcs = (TaskCompletionSource<object>)gcHandle.Target;

      gcHandle.Free();

      // A failed confirmation surfaces to the awaiting writer as a ValvavanException with
      // AdapterHardwareIssue.
      if (success)
        Task.Run(new BleConnectionInvokeWrappers.SetTaskResultInvokeWrapper(tcs).Invoke);
      else
        Task.Run(new SetTaskExceptionInvokeWrapper(tcs, new ValvavanException(ValvavanErrorCode.AdapterHardwareIssue)).Invoke);
      GC.KeepAlive(this);
    }

    /// <summary>
    /// Callback from unsafe code on characteristic value read
    /// </summary>
    internal unsafe void onCharacteristicValueRead(bool success, void* value)
    {
      // A value whose second byte (index 1) equals 1 marks the device as in boot mode.
      if (((byte*)value)[1] == 1)
        _isBoot = true;
    }

    //IBleConnection interface events
    /// <summary>
    /// Calls invocation later to avoid locks in unsafe code
    /// </summary>
    internal void invokeConnectionStateChanged(ConnectionState state)
    {
      // Reached from ConnectionStateChangedInvokeWrapper on a pool thread, so handlers may block
      // without holding up native code.
      ConnectionStateChanged?.Invoke(this, new ConnectionStateChangedEventArgs(state));
    }

    internal void invokePacketReceived(byte[] data)
    {
      PacketReceived?.Invoke(this, new PacketReceivedEventArgs(data));
    }

    //IBleConnection interface properties
    public virtual event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;
    public virtual event EventHandler<PacketReceivedEventArgs> PacketReceived;
    public virtual event EventHandler<PduSizeChangedEventArgs> PduSizeChanged;

    public virtual ConnectionId ConnectionId { get { return _connectionId; } }
    public virtual string DeviceName { get { return _deviceName; } }
    public virtual string DeviceMac { get {
        // The MAC text is derived from the connection Id string on each read.
        string ret = BleUtils.ConnectionIdToMac(_connectionId.Id);
        GC.KeepAlive(this);
        return ret; }
    }
    public virtual bool IsConnected { get { return _state == ConnectionState.Connected; } }
    public virtual ConnectionState State { get { return _state; } }
    public virtual ushort PduSize { get { return _pduSize; } }
    public virtual DeviceConnectionType ConnectionType { get { return DeviceConnectionType.BLE; } }

    //IBleConnection interface methods
    public virtual bool IsBoot()
    {
      return _isBoot;
    }

    public virtual unsafe Task Connect()
    {
      // Returns at once; the Connected state arrives later through onBondStateChanged.
      NativeMethods.DeviceConnect(_device);

      var ret = Task.CompletedTask;
      GC.KeepAlive(this);
      return ret;
    }

    public virtual unsafe Task Disconnect()
    {
      // Local copy so the null check and the native call use the same pointer.
      var device = _device;

      if (device != null)
      {
        NativeMethods.DeviceDisconnect(device, 0);

        // Clearing the handle and guard now means a later Connected callback reinitializes GATT
        // even before the Disconnected callback arrives.
        _characteristicHandle = 0;
        _connectionEstablished = false;
      }

      var ret = Task.CompletedTask;
      GC.KeepAlive(this);
      return ret;
    }
  }
}

// Helper classes that implement managed callbacks for outbound reference and persistent storage
namespace BleConnectionInvokeWrappers
{
  using System;
  using System.Threading.Tasks;
  using Valvavan.CsrBLE;
  using Valvavan.SDK.Communication;

  // A helper class to complete GATT requests asynchronously
  class SetTaskResultInvokeWrapper
  {
    /// <summary>
    /// Each wrapper stores its arguments in fields so Task.Run gets a parameterless Invoke bound to
    /// this object.
    /// </summary>
    TaskCompletionSource<object> completionSource;

    public SetTaskResultInvokeWrapper(TaskCompletionSource<object> _completionSource) {
      completionSource = _completionSource;
    }

    public void Invoke()
    {
      // TrySetResult returns false instead of throwing if the task has already completed, so a
      // late duplicate completion is harmless.
      completionSource.TrySetResult(null);
      GC.KeepAlive(this);
    }
  }

  // A helper class to complete GATT requests asynchronously
  class SetTaskExceptionInvokeWrapper
  {
    TaskCompletionSource<object> completionSource;
    Exception exception;

    public SetTaskExceptionInvokeWrapper(TaskCompletionSource<object> _completionSource, Exception _exception) {
      completionSource = _completionSource;
      exception = _exception;
    }

    public void Invoke()
    {
      // As with the result wrapper, a task that has already completed ignores this exception.
      completionSource.TrySetException(exception);
      GC.KeepAlive(this);
    }
  }

  // Raises ConnectionStateChanged
  class ConnectionStateChangedInvokeWrapper
  {
    BleConnection connection;
    ConnectionState state;

    public ConnectionStateChangedInvokeWrapper(BleConnection _connection, ConnectionState _state) {
      connection = _connection;
      state = _state;
    }

    public void Invoke()
    {
      // Hands back to BleConnection, which raises ConnectionStateChanged.
      connection.invokeConnectionStateChanged(state);
      GC.KeepAlive(this);
    }
  }

  // Raises PacketReceived
  class PacketReceivedInvokeWrapper
  {
    BleConnection connection;
    byte[] data;

    public PacketReceivedInvokeWrapper(BleConnection _connection, byte[] _data) {
      connection = _connection;
      data = _data;
    }

    public void Invoke()
    {
      // Subscribers receive the same array that was copied from native memory.
      connection.invokePacketReceived(data);
      GC.KeepAlive(this);
    }
  }
}

// Helper classes for the connection manager's callbacks
namespace BleConnectionManagerInvokeWrappers
{
  using System;
  using System.Threading.Tasks;
  using Valvavan.CsrBLE;
  using Valvavan.SDK.Communication;
  using Valvavan.SDK.Communication.Interfaces;

  // Raises AdvertismentReceived
  class AdvertismentReceivedInvokeWrapper
  {
    BleConnectionManager manager;
    string name;
    string discoveredDeviceId;
    sbyte rssi;

    public AdvertismentReceivedInvokeWrapper(BleConnectionManager _manager, string _name, string _discoveredDeviceId, sbyte _rssi) {
      manager = _manager;
      name = _name;
      discoveredDeviceId = _discoveredDeviceId;
      rssi = _rssi;
    }

    public void Invoke()
    {
      // Holds the advertisement fields so the native buffers they came from are no longer needed
      // when the event runs.
      manager.invokeAdvertismentReceived(name, discoveredDeviceId, rssi);
      GC.KeepAlive(this);
    }
  }

  // Raises DiscoveredDeviceAdded
  class DiscoveredDeviceAddedInvokeWrapper
  {
    BleConnectionManager manager;
    string name;
    string discoveredDeviceId;
    sbyte rssi;

    public DiscoveredDeviceAddedInvokeWrapper(BleConnectionManager _manager, string _name, string _discoveredDeviceId, sbyte _rssi) {
      manager = _manager;
      name = _name;
      discoveredDeviceId = _discoveredDeviceId;
      rssi = _rssi;
    }

    public void Invoke()
    {
      manager.invokeDiscoveredDeviceAdded(name, discoveredDeviceId, rssi);
      GC.KeepAlive(this);
    }
  }

  // Raises ControllerAdded
  class ConnectionAddedInvokeWrapper
  {
    BleConnectionManager manager;
    IConnectionController controller;

    public ConnectionAddedInvokeWrapper(BleConnectionManager _manager, IConnectionController _controller) {
      manager = _manager;
      controller = _controller;
    }

    public void Invoke()
    {
      manager.invokeConnectionAdded(controller);
      GC.KeepAlive(this);
    }
  }

  // Raises ControllerRemoved
  class ConnectionRemovedInvokeWrapper
  {
    BleConnectionManager manager;
    IConnectionController controller;

    public ConnectionRemovedInvokeWrapper(BleConnectionManager _manager, IConnectionController _controller) {
      manager = _manager;
      controller = _controller;
    }

    public void Invoke()
    {
      manager.invokeConnectionRemoved(controller);
      GC.KeepAlive(this);
    }
  }

  // Completes AddConnection
  class SetTaskResultInvokeWrapper
  {
    TaskCompletionSource<IConnectionController> completionSource;
    IConnectionController controller;

    public SetTaskResultInvokeWrapper(TaskCompletionSource<IConnectionController> _completionSource, IConnectionController _controller) {
      completionSource = _completionSource;
      controller = _controller;
    }

    public void Invoke()
    {
      // Completes the awaited connection task with the controller.
      completionSource.TrySetResult(controller);
      GC.KeepAlive(this);
    }
  }

  // Raises DeviceBondingPasskeyRequested
  class DeviceBondingPasskeyRequestedInvokeWrapper
  {
    BleConnectionManager manager;
    ConnectionId connectionId;
    ulong token;

    public DeviceBondingPasskeyRequestedInvokeWrapper(BleConnectionManager _manager, ConnectionId _connectionId, ulong _token) {
      manager = _manager;
      connectionId = _connectionId;
      token = _token;
    }

    public void Invoke()
    {
      // The token forwarded here is the one SetDeviceBondingPasskey later matches against its
      // awaiter list.
      manager.invokeDeviceBondingPasskeyRequested(connectionId, token);
      GC.KeepAlive(this);
    }
  }
}
