// The host's part: drives BleConnectionManager over the simulated dongle of stubs/XBT.
using System;
using System.Text;
using System.Threading;
using Valvavan.CsrBLE;
using Valvavan.SDK.Communication.BLE;
using Valvavan.SDK.Communication.Interfaces;
using XBTLib;

// Drives the manager against a simulated dongle with two peripherals. It waits for both to be
// discovered, connects to whichever was reported first and sends one message, either the first
// argument or "hello". It then prints the boot flag, PDU size and MAC, disconnects, removes the
// connection, and restarts and stops the adapter. Passkey requests are answered from console
// input, and text that is not a number is sent as 0. Each wait counts signals from event handlers
// and has a timeout.
const uint Passkey = 123456;
Simulator.SimPlugAdapter(true);
Simulator.SimAddPeripheral(0x001122AABBCC, "CSR Sensor", -48, Passkey, false);
Simulator.SimAddPeripheral(0x001122AABBDD, "CSR Bootloader", -71, Passkey, true);

if (!BleConnectionManager.CheckAdapterAvailability())
{
  Console.WriteLine("No dongle found");
  return 1;
}

IBleConnectionManager manager = new BleConnectionManager();
var discovered = new CountdownEvent(2);
// Three states: the tests count one after Start and three in all once Restart follows.
var adapterStates = new CountdownEvent(3);
// Released on each connection state change, then taken once after Connect and once after
// Disconnect.
var connectionStates = new SemaphoreSlim(0);
DiscoveredDeviceAddedEventArgs first = null;
manager.AdapterStateChanged += (sender, e) => { Console.WriteLine("Adapter state changed"); adapterStates.Signal(); };
manager.DiscoveredDeviceAdded += (sender, e) =>
{
  Console.WriteLine($"Discovered {e.Name} id {e.DiscoveredDeviceId} rssi {e.Rssi}");
  // Only a null is replaced, so later discoveries leave the first device in place.
  Interlocked.CompareExchange(ref first, e, null);
  discovered.Signal();
};
manager.DeviceBondingPasskeyRequested += (sender, e) =>
{
  Console.Write($"Passkey (the device shows {Passkey}): ");
  manager.SetDeviceBondingPasskey(e.Token, uint.TryParse(Console.ReadLine(), out var passkey) ? passkey : 0);
};

await manager.Start();
discovered.Wait(5000);

var controller = await manager.AddConnection(first.Name, first.DiscoveredDeviceId);
var connection = controller.Connection;
connection.ConnectionStateChanged += (sender, e) => { Console.WriteLine($"{connection.DeviceName}: {e.State}"); connectionStates.Release(); };
connection.PacketReceived += (sender, e) => Console.WriteLine("Received: " + Encoding.UTF8.GetString(e.Data));
await connection.Connect();
// The long timeout leaves time for a person to type the passkey.
connectionStates.Wait(60000);
if (connection.IsConnected)
{
  await connection.Send(Encoding.UTF8.GetBytes(args.Length > 0 ? args[0] : "hello"));
  Console.WriteLine($"Boot: {connection.IsBoot()}, PDU size: {connection.PduSize}, MAC: {connection.DeviceMac}");
  await manager.Disconnect(controller);
  connectionStates.Wait(5000);
}
await manager.RemoveConnection(controller);
Console.WriteLine($"Removed, connections: {manager.ConnectionControllers.Count}");

await manager.Restart();
adapterStates.Wait(5000);
await manager.Stop();
return 0;
