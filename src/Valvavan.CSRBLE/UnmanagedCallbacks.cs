/*
 * Bridges the managed manager and connection classes to the native XBT stack through P/Invoke and
 * unmanaged function pointers. The manager allocates a native block that holds a GCHandle to
 * itself, followed by a scanner table of entry points. Native code calls those entry points with
 * the scanner's address, and getManager steps back 8 bytes to the handle. Each connection
 * allocates its own block holding a GCHandle and passes it to DeviceCreate as the listener, which
 * the device callbacks receive. Advertisements are filtered so that a device counts as discovered
 * once, after its scan response, and passkey requests are queued under random tokens.
 */
using Valvavan.SDK.Communication;
using Valvavan.SDK.Communication.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Valvavan.SDK.Communication.Connection;
using Valvavan.SDK.Communication.BLE;
using Valvavan.SDK.Communication.Device.Exchange;
using XBTLib;
using BleConnectionManagerInvokeWrappers;

namespace Valvavan.CsrBLE
{
  static partial class NativeMethods
  {
    [DllImport("XBT.dll", CallingConvention = CallingConvention.Cdecl)]
    public extern unsafe static XBluetoothLEAdapter* AdapterCreate();

    [DllImport("XBT.dll", CallingConvention = CallingConvention.Cdecl)]
    public extern unsafe static void AdapterDeleteBond(XBluetoothLEAdapter* adapter, ulong address);

    [DllImport("XBT.dll", CallingConvention = CallingConvention.Cdecl)]
    public extern unsafe static XBluetoothLEDevice* DeviceCreate(XBluetoothLEAdapter* adapter, ulong address, BleConnectionUnmanagedCallbacks* listener);

    [DllImport("XBT.dll", CallingConvention = CallingConvention.Cdecl)]
    public extern unsafe static ushort DeviceDiscoverCharacteristic(XBluetoothLEDevice* device);

    [DllImport("XBT.dll", CallingConvention = CallingConvention.Cdecl)]
    public extern unsafe static ushort DeviceGetMtu(XBluetoothLEDevice* device);

    [DllImport("XBT.dll", CallingConvention = CallingConvention.Cdecl)]
    public extern unsafe static void DeviceReadCharacteristic(XBluetoothLEDevice* device, ushort handle);

    [DllImport("XBT.dll", CallingConvention = CallingConvention.Cdecl)]
    public extern unsafe static void DeviceWriteCharacteristic(XBluetoothLEDevice* device, ushort handle, void* data, byte size, void* context);
  }

  public sealed partial class BleConnectionManager
  {
    public unsafe BleConnectionManager()
    {
      _controllers = new ConcurrentDictionary<ulong, IConnectionController>();
      _passkeyEntryAwaiters = new List<PasskeyEntryAwaiterDesc>();
      _scanResultRecords = new List<ScanResultRecord>();
      _random = new Random();

      // The scanner block built next is not passed to AdapterCreate here, so the adapter is
      // created before the callback table exists.
      _adapter = NativeMethods.AdapterCreate();
      _unmanagedCallbacks = BleConnectionManagerUnmanagedCallbacks.create(this);
    }

    public event EventHandler<DeviceBondingPasskeyRequestedEventArgs> DeviceBondingPasskeyRequested;

    /// <summary>
    /// The id is the address in hex, e.g. "0A0B0C0D0E0F" gives 0x0A0B0C0D0E0F; anything else throws
    /// before a task exists. For an address that already has a controller, that controller is
    /// returned and ConnectionAdded is not raised again.
    /// </summary>
    public unsafe Task<IConnectionController> AddConnection(string name, string discoveredDeviceId)
    {
      var completionSource = new TaskCompletionSource<IConnectionController>();

      if (!ulong.TryParse(discoveredDeviceId, NumberStyles.HexNumber, null, out ulong address))
        throw new ArgumentException("invalid deviceId");

      // One connection per address
      if (!_controllers.TryGetValue(address, out IConnectionController controller))
      {
        controller = new ConnectionController(new BleConnection(_adapter, address, name));
        _controllers[address] = controller;
        invokeAsyncConnectionAdded(controller);
      }
      // The returned task completes only once invokeAsyncSetTaskResult sets this source's result.
      invokeAsyncSetTaskResult(completionSource, controller);

      var ret = completionSource.Task;
      GC.KeepAlive(this);
      return ret;
    }

    /// <summary>
    /// Removes the stored bond for the address; the tests show that the next connection then asks
    /// for the passkey again.
    /// </summary>
    private unsafe Task DeleteBond(ulong address)
    {
      NativeMethods.AdapterDeleteBond(_adapter, address);

      var ret = Task.CompletedTask;
      // Keeps the manager, and so the adapter it owns, reachable until the native call has
      // returned.
      GC.KeepAlive(this);
      return ret;
    }

    // Callback from unsafe code on advertisement or scan response received
    internal void onAdvertisementReceived(ulong address, string name, sbyte rssi, bool scanResponse)
    {
      // Twelve uppercase, zero-padded hex digits, e.g. 0x001122AABBCC gives "001122AABBCC", the
      // same form AddConnection parses back.
      var discoveredDeviceId = address.ToString("X12");
      var added = false;

      // Worked case: a plain advertisement creates a record with neither flag set, so nothing is
      // added. The scan response then sets scanResponseReceived, makes added true and marks the
      // record returned. Any later packet from that address leaves added false. The record is
      // changed as a local and stored back at its index, or appended when new.
      lock (_scanResultRecords)
      {
        var i = _scanResultRecords.FindIndex(r => r.address == address);
        var record = i >= 0 ? _scanResultRecords[i] : new ScanResultRecord { address = address };

        // A device is added once, after its scan response
        record.scanResponseReceived |= scanResponse;
        added = record.scanResponseReceived && !record.alreadyReturned;
        record.alreadyReturned |= added;
        if (i >= 0)
          _scanResultRecords[i] = record;
        else
          _scanResultRecords.Add(record);
      }

      // Raised outside the lock, for every packet, whether or not the device was just added.
      invokeAsyncAdvertismentReceived(name, discoveredDeviceId, rssi);
      if (added)
        invokeAsyncDiscoveredDeviceAdded(name, discoveredDeviceId, rssi);
      GC.KeepAlive(this);
    }

    // Callback from unsafe code on bonding passkey requested
    internal unsafe void onPasskeyRequested(XBluetoothLEDevice* device, ulong address)
    {
      var desc = new PasskeyEntryAwaiterDesc { device = device };

      lock (_passkeyEntryAwaiters)
      {
        // Random is not thread-safe, so the token is drawn under the same lock that guards the
        // awaiter list. NextInt64 gives only non-negative values.
        desc.token = (ulong)_random.NextInt64();
        _passkeyEntryAwaiters.Add(desc);
      }

      // Running the event on the thread pool lets the native callback return at once, even when a
      // handler blocks on console input as the example's does. The connection id is the address in
      // the same 12-digit form.
      Task.Run(new DeviceBondingPasskeyRequestedInvokeWrapper(this, new ConnectionId(address.ToString("X12")), desc.token).Invoke);
      GC.KeepAlive(this);
    }

    // Internal reference for the callback
    internal void invokeDeviceBondingPasskeyRequested(ConnectionId connectionId, ulong token)
    {
      // With no subscriber nothing is raised, and nothing answers the queued request here.
      DeviceBondingPasskeyRequested?.Invoke(this, new DeviceBondingPasskeyRequestedEventArgs(connectionId, token));
    }
  }

  public partial class BleConnection
  {
    internal unsafe BleConnection(XBluetoothLEAdapter* adapter, ulong address, string name)
    {
      _deviceName = name;
      _connectionId = new ConnectionId(address.ToString("X12"));

      // Eight bytes holds the single IntPtr field of BleConnectionUnmanagedCallbacks in a 64-bit
      // process.
      _unmanagedCallbacks = (BleConnectionUnmanagedCallbacks*)NativeMemory.Alloc(8u);
      // The normal GCHandle keeps the connection reachable while native code holds the listener,
      // until UnmanagedCallbacksHelpers.release frees it.
      _unmanagedCallbacks->handle = GCHandle.ToIntPtr(GCHandle.Alloc(this));
      _device = NativeMethods.DeviceCreate(adapter, address, _unmanagedCallbacks);
    }

    internal ulong getAddress()
    {
      // Reverses the X12 formatting: "0A0B0C0D0E0F" gives 0x0A0B0C0D0E0F.
      var ret = ulong.Parse(_connectionId.Id, NumberStyles.HexNumber);
      GC.KeepAlive(this);
      return ret;
    }

    // Learns the CSR characteristic, the boot flag and the PDU size
    private unsafe void startGATTInitialization()
    {
      _characteristicHandle = NativeMethods.DeviceDiscoverCharacteristic(_device);
      NativeMethods.DeviceReadCharacteristic(_device, _characteristicHandle);

      // Subtracts the 3-byte ATT header (opcode and handle) from the MTU, e.g. MTU 23 gives 20,
      // the size the tests expect.
      _pduSize = (ushort)(NativeMethods.DeviceGetMtu(_device) - 3);
      Task.Run(() => PduSizeChanged?.Invoke(this, new PduSizeChangedEventArgs(_pduSize)));
      GC.KeepAlive(this);
    }

    public virtual unsafe Task Send(byte[] data)
    {
      var completionSource = new TaskCompletionSource<object>();
      // The handle to the completion source goes to native code as the write context, which hands
      // it back to characteristicValueWritten. The task completes only when its result is set.
      var context = GCHandle.ToIntPtr(GCHandle.Alloc(completionSource));

      // fixed pins the array only for the duration of the write call.
      fixed (byte* pData = data)
        NativeMethods.DeviceWriteCharacteristic(_device, _characteristicHandle, pData, (byte)data.Length, (void*)context);

      var ret = completionSource.Task;
      GC.KeepAlive(this);
      return ret;
    }
  }

  // The manager's GCHandle, then the scanner whose entry points the native stack calls
  unsafe struct BleConnectionManagerUnmanagedCallbacks
  {
    /// <summary>
    /// Must stay the 8-byte field directly before scanner, since getManager finds it by subtracting
    /// 8 from the scanner's address.
    /// </summary>
    public IntPtr handle;
    public XBluetoothLEScannerBase scanner;

    internal static BleConnectionManagerUnmanagedCallbacks* create(BleConnectionManager manager)
    {
      var callbacks = (BleConnectionManagerUnmanagedCallbacks*)NativeMemory.Alloc((nuint)sizeof(BleConnectionManagerUnmanagedCallbacks));
      var scanner = &callbacks->scanner;

      callbacks->handle = GCHandle.ToIntPtr(GCHandle.Alloc(manager));
      // Device-level entries go into the same table, but they are called with the device's
      // listener rather than the scanner.
      scanner->controllerStateChanged = &controllerStateChanged;
      scanner->advertisementReceived = &advertisementReceived;
      scanner->passkeyRequested = &passkeyRequested;
      scanner->connectionStateChanged = &BleConnectionUnmanagedCallbacks.connectionStateChanged;
      scanner->bondStateChanged = &BleConnectionUnmanagedCallbacks.bondStateChanged;
      scanner->characteristicNotification = &BleConnectionUnmanagedCallbacks.characteristicNotification;
      scanner->characteristicValueWritten = &BleConnectionUnmanagedCallbacks.characteristicValueWritten;
      scanner->characteristicValueRead = &BleConnectionUnmanagedCallbacks.characteristicValueRead;
      return callbacks;
    }

    static BleConnectionManager getManager(XBluetoothLEScannerBase* scanner)
    {
      // A scanner at block address plus 8 gives back the block, whose first field is the manager's
      // handle.
      var callbacks = (BleConnectionManagerUnmanagedCallbacks*)((byte*)scanner - 8);
      return (BleConnectionManager)GCHandle.FromIntPtr(callbacks->handle).Target;
    }

    /// <summary>
    /// Callable only from native code through a function pointer. The runtime does not let an
    /// exception cross this boundary, so one thrown by the managed side ends the process.
    /// </summary>
    [UnmanagedCallersOnly]
    static void controllerStateChanged(XBluetoothLEScannerBase* scanner, byte available)
    {
      getManager(scanner).onControllerStateChanged(available != 0);
    }

    [UnmanagedCallersOnly]
    static void advertisementReceived(XBluetoothLEScannerBase* scanner, ulong address, byte* name, sbyte rssi, byte scanResponse)
    {
      // The name arrives as a UTF-8 C string; Marshal.PtrToStringUTF8 gives null for a null
      // pointer. Nonzero bytes become true.
      getManager(scanner).onAdvertisementReceived(address, Marshal.PtrToStringUTF8((IntPtr)name), rssi, scanResponse != 0);
    }

    [UnmanagedCallersOnly]
    static void passkeyRequested(XBluetoothLEScannerBase* scanner, XBluetoothLEDevice* device, ulong address)
    {
      getManager(scanner).onPasskeyRequested(device, address);
    }
  }

  // The connection's GCHandle; the native stack hands it back as the device's listener
  unsafe struct BleConnectionUnmanagedCallbacks
  {
    public IntPtr handle;

    /// <summary>
    /// The listener is the block that the BleConnection constructor allocated and passed to
    /// DeviceCreate.
    /// </summary>
    static BleConnection getConnection(void* listener)
    {
      return (BleConnection)GCHandle.FromIntPtr(((BleConnectionUnmanagedCallbacks*)listener)->handle).Target;
    }

    [UnmanagedCallersOnly]
    internal static void connectionStateChanged(void* listener, XBluetoothConnectionState state)
    {
      getConnection(listener).onConnectionStateChanged(state);
    }

    [UnmanagedCallersOnly]
    internal static void bondStateChanged(void* listener, XBluetoothBondState state)
    {
      getConnection(listener).onBondStateChanged(state);
    }

    [UnmanagedCallersOnly]
    internal static void characteristicNotification(void* listener, ushort handle, void* data, byte size)
    {
      getConnection(listener).onGATTCharacteristicNotification(handle, data, size);
    }

    [UnmanagedCallersOnly]
    internal static void characteristicValueWritten(void* listener, byte success, void* context)
    {
      getConnection(listener).onCharacteristicValueWritten(success != 0, context);
    }

    [UnmanagedCallersOnly]
    internal static void characteristicValueRead(void* listener, byte success, void* value)
    {
      getConnection(listener).onCharacteristicValueRead(success != 0, value);
    }
  }

  static unsafe class UnmanagedCallbacksHelpers
  {
    /// <summary>
    /// Frees only the GCHandle. After this, a callback carrying the same listener can no longer
    /// reach the connection, so none may arrive for it.
    /// </summary>
    internal static void release(BleConnectionUnmanagedCallbacks* callbacks)
    {
      GCHandle.FromIntPtr(callbacks->handle).Free();
    }
  }
}
