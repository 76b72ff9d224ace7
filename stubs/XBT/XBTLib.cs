// Stand-in for XBTLib: the C# mirror of the types of the simulated dongle stack in xbt.c (same layouts),
// and the simulator's own controls, for the example and the tests.
using System.Runtime.InteropServices;

namespace XBTLib
{
  public enum XBluetoothConnectionState { Disconnected, Connecting, Connected, Disconnecting }

  public enum XBluetoothBondState { NotBonded, Bonded }

  // Opaque: Host at +28
  public struct XBluetoothLEAdapter { }

  // Opaque: SMPClient at +32
  public struct XBluetoothLEDevice { }

  public unsafe struct XBluetoothLEScannerBase
  {
    public delegate* unmanaged<XBluetoothLEScannerBase*, byte, void> controllerStateChanged;
    public delegate* unmanaged<XBluetoothLEScannerBase*, ulong, byte*, sbyte, byte, void> advertisementReceived;
    public delegate* unmanaged<XBluetoothLEScannerBase*, XBluetoothLEDevice*, ulong, void> passkeyRequested;
    public delegate* unmanaged<void*, XBluetoothConnectionState, void> connectionStateChanged;
    public delegate* unmanaged<void*, XBluetoothBondState, void> bondStateChanged;
    public delegate* unmanaged<void*, ushort, void*, byte, void> characteristicNotification;
    public delegate* unmanaged<void*, byte, void*, void> characteristicValueWritten;
    public delegate* unmanaged<void*, byte, void*, void> characteristicValueRead;
  }

  public static class Simulator
  {
    [DllImport("XBT.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void SimPlugAdapter([MarshalAs(UnmanagedType.U1)] bool plugged);

    [DllImport("XBT.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void SimAddPeripheral(ulong address, string name, sbyte rssi, uint passkey, [MarshalAs(UnmanagedType.U1)] bool boot);
  }
}

namespace XBTLib.Internal
{
  public struct Host { }

  public struct SMPClient { }
}
