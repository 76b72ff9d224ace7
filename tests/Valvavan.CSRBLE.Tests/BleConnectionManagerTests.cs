/*
 * Exercises BleConnectionManager end to end against the simulated dongle, with one peripheral
 * "Sensor" at 0A0B0C0D0E0F that bonds with passkey 246810 and reports a boot flag. xUnit builds a
 * new instance for each test, so each test gets a fresh manager whose handlers record every event
 * as a string in a concurrent queue. The passkey handler answers each request with the current
 * _passkey. Tests either wait up to five seconds for an event count, or sleep briefly and then
 * check that nothing more arrived. connect() starts the scan, registers the device and waits for
 * the first connection outcome.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Valvavan.CsrBLE;
using Valvavan.SDK.Communication;
using Valvavan.SDK.Communication.Interfaces;
using XBTLib;
using Xunit;

namespace Valvavan.CSRBLE.Tests
{
  // One class: its tests take the one simulated dongle in turn
  public class BleConnectionManagerTests
  {
    const string Id = "0A0B0C0D0E0F";
    /// <summary>
    /// Matches the DiscoveredDeviceAdded handler's format: id, name, then RSSI.
    /// </summary>
    const string Added = "added " + Id + " Sensor -50";
    const string Passkey = "passkey " + Id;

    readonly BleConnectionManager _manager = new BleConnectionManager();
    readonly ConcurrentQueue<string> _events = new ConcurrentQueue<string>();
    /// <summary>
    /// Not readonly, so a test can change the answer before the peripheral asks.
    /// </summary>
    uint _passkey = 246810;

    public BleConnectionManagerTests()
    {
      Simulator.SimPlugAdapter(true);
      Simulator.SimAddPeripheral(0x0A0B0C0D0E0F, "Sensor", -50, 246810, true);
      _manager.AdapterStateChanged += (sender, e) => _events.Enqueue("state");
      _manager.AdvertismentReceived += (sender, e) => _events.Enqueue("advertisement " + e.DiscoveredDeviceId);
      _manager.DiscoveredDeviceAdded += (sender, e) => _events.Enqueue($"added {e.DiscoveredDeviceId} {e.Name} {e.Rssi}");
      _manager.ControllerAdded += (sender, e) => _events.Enqueue("controller added");
      _manager.ControllerRemoved += (sender, e) => _events.Enqueue("controller removed");
      _manager.DeviceBondingPasskeyRequested += (sender, e) =>
      {
        _events.Enqueue("passkey " + e.ConnectionId.Id);
        _manager.SetDeviceBondingPasskey(e.Token, _passkey);
      };
    }

    async Task<IBleConnection> connect()
    {
      await _manager.Start();
      var connection = (await _manager.AddConnection("Sensor", Id)).Connection;
      connection.ConnectionStateChanged += (sender, e) => _events.Enqueue(e.State.ToString());
      connection.PduSizeChanged += (sender, e) => _events.Enqueue("pdu " + e.PduSize);
      await connection.Connect();
      // A failed bonding ends in Disconnected, so waiting for either outcome lets connect() return
      // in both cases.
      waitUntil(() => _events.Contains("Connected") || _events.Contains("Disconnected"));
      return connection;
    }

    int count(string name) => _events.Count(e => e == name);

    /// <summary>
    /// SpinUntil gives false after the timeout, which turns a missing event into a failed assertion
    /// instead of a hang.
    /// </summary>
    static void waitUntil(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, 5000));

    [Fact]
    public async Task CheckAdapterAvailability_FollowsTheDongle_AndWithoutItNoDeviceIsReported()
    {
      Assert.True(BleConnectionManager.CheckAdapterAvailability());
      Simulator.SimPlugAdapter(false);
      Assert.False(BleConnectionManager.CheckAdapterAvailability());

      await _manager.Start();
      // An absence cannot be waited for, so the test sleeps and then checks that only the adapter
      // state was reported.
      Thread.Sleep(200);
      Assert.Equal(new[] { "state" }, _events);
    }

    [Fact]
    public async Task Start_ReportsEveryAdvertisement_AndEachDeviceOnceAfterItsScanResponse()
    {
      await _manager.Start();
      // Each scan yields two packets from the peripheral, but only the scan response makes the
      // device added.
      waitUntil(() => count("state") == 1 && count("advertisement " + Id) == 2 && count(Added) == 1);
    }

    [Fact]
    public async Task Stop_ForgetsTheScanResults_SoTheNextStartReportsTheDeviceAgain()
    {
      await _manager.Start();
      // A second Start without Stop keeps the scan records, so four packets still yield one
      // addition.
      await _manager.Start();
      waitUntil(() => count("advertisement " + Id) == 4);
      Thread.Sleep(200);
      Assert.Equal(1, count(Added));

      await _manager.Stop();
      await _manager.Start();
      waitUntil(() => count(Added) == 2);
    }

    [Fact]
    public async Task Restart_ResetsTheDongle_AndReportsTheAdapterState()
    {
      await _manager.Start();
      await _manager.Restart();
      // One state from Start and two from Restart.
      waitUntil(() => count("state") == 3);
    }

    [Fact]
    public async Task AddConnection_RegistersOneControllerPerDevice_AndRefusesAnIdThatIsNotHex()
    {
      var controller = await _manager.AddConnection("Sensor", Id);
      Assert.Same(controller, await _manager.AddConnection("Sensor", Id));
      Assert.Same(controller, Assert.Single(_manager.ConnectionControllers));
      waitUntil(() => count("controller added") == 1);
      // "not hex" fails the hex parse, so AddConnection throws.
      await Assert.ThrowsAsync<ArgumentException>(() => _manager.AddConnection("Sensor", "not hex"));
    }

    [Fact]
    public async Task Connect_DropsTheLinkOnAWrongPasskey_BondsOnTheRightOne_ThenConnectsWithoutIt()
    {
      // The wrong passkey makes the peripheral drop the link, so connect() returns after
      // Disconnected.
      _passkey = 1;
      var connection = await connect();
      Assert.False(connection.IsConnected);

      _passkey = 246810;
      _manager.SetDeviceBondingPasskey(0, _passkey);
      await connection.Connect();
      waitUntil(() => connection.IsConnected && count(Passkey) == 2);
      await connection.Disconnect();
      await connection.Connect();
      waitUntil(() => count("Connected") == 2);
      // Once bonded, the device connects without asking again, so the count stays at two.
      Assert.Equal(2, count(Passkey));
    }

    [Fact]
    public async Task GattInitialization_LearnsBootFlagPduSizeAndMac()
    {
      var connection = await connect();
      Assert.True(connection.IsBoot());
      Assert.Equal(20, connection.PduSize);
      waitUntil(() => count("pdu 20") == 1);
      Assert.Equal("0A:0B:0C:0D:0E:0F", connection.DeviceMac);
    }

    [Fact]
    public async Task Send_CompletesWithTheEcho_AndFailsWhenDisconnected()
    {
      var connection = await connect();
      byte[] received = null;
      connection.PacketReceived += (sender, e) => received = e.Data;
      // Registered after the recording handler. The echo must still be recorded and Send must not
      // fail when a handler throws.
      connection.PacketReceived += (sender, e) => throw new InvalidOperationException();
      await connection.Send(new byte[] { 1, 2, 3 });
      waitUntil(() => received != null);
      Assert.Equal(new byte[] { 1, 2, 3 }, received);

      await connection.Disconnect();
      // Once the link is down, Send fails with the adapter hardware error code.
      var error = await Assert.ThrowsAsync<ValvavanException>(() => connection.Send(new byte[] { 4 }));
      Assert.Equal(ValvavanErrorCode.AdapterHardwareIssue, error.ErrorCode);
    }

    [Fact]
    public async Task Disconnect_DropsTheLink()
    {
      var connection = await connect();
      await _manager.Disconnect(_manager.ConnectionControllers.Single());
      // IsConnected is already false when the task completes, while the state event may come
      // later.
      Assert.False(connection.IsConnected);
      waitUntil(() => count("Disconnected") == 1);
    }

    [Fact]
    public async Task RemoveConnection_UnregistersTheController_AndDropsItsDevice()
    {
      await connect();
      var controller = _manager.ConnectionControllers.Single();

      await _manager.RemoveConnection(controller);
      Assert.Empty(_manager.ConnectionControllers);
      // Removing the controller also drops its link.
      waitUntil(() => count("controller removed") == 1 && count("Disconnected") == 1);
    }

    [Fact]
    public async Task DeleteBond_MakesTheNextConnectionAskThePasskeyAgain()
    {
      var connection = await connect();
      await connection.Disconnect();
      await Assert.ThrowsAsync<ArgumentException>(() => _manager.DeleteBond(new ConnectionId("not hex")));

      await _manager.DeleteBond(new ConnectionId(Id));
      await connection.Connect();
      // With the bond deleted, the second Connect asks for the passkey again.
      waitUntil(() => connection.IsConnected && count(Passkey) == 2);
    }
  }
}
