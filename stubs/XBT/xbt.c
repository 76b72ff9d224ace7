// Stand-in for XBT.dll, the CSR dongle's native stack: one simulated dongle and the peripherals in its range.
// It calls back synchronously, on the caller's thread. stubs/Stubs.csproj builds it into libXBT.dll.so.
#include <stddef.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define CSR_CHARACTERISTIC 0x0012
#define MAX_ITEMS 16

enum { Disconnected, Connecting, Connected };
enum { NotBonded, Bonded };

typedef struct XBluetoothLEScannerBase XBluetoothLEScannerBase;
typedef struct XBluetoothLEDevice XBluetoothLEDevice;

// Filled by the caller; the device entries get the device's listener first
struct XBluetoothLEScannerBase {
  void (*controllerStateChanged)(XBluetoothLEScannerBase*, uint8_t available);
  void (*advertisementReceived)(XBluetoothLEScannerBase*, uint64_t, const char* name, int8_t rssi, uint8_t scanResponse);
  void (*passkeyRequested)(XBluetoothLEScannerBase*, XBluetoothLEDevice*, uint64_t);
  void (*connectionStateChanged)(void*, int32_t);
  void (*bondStateChanged)(void*, int32_t);
  void (*characteristicNotification)(void*, uint16_t handle, const void* data, uint8_t size);
  void (*characteristicValueWritten)(void*, uint8_t success, void* context);
  void (*characteristicValueRead)(void*, uint8_t success, void* value);
};

typedef struct { uint8_t state[1219]; uint8_t resetRequested; } Host;
typedef struct { uint8_t passkeyPending; } SMPClient;

typedef struct {
  uint8_t reserved[28];
  Host host;
  XBluetoothLEScannerBase* scanner;
  int32_t started;
  int32_t bondCount;
  uint64_t bonds[MAX_ITEMS];
} XBluetoothLEAdapter;

struct XBluetoothLEDevice {
  uint64_t address;
  XBluetoothLEAdapter* adapter;
  void* listener;
  int32_t state;
  _Alignas(8) SMPClient smp;
};

_Static_assert(offsetof(XBluetoothLEAdapter, host) == 28, "Host at +28");
_Static_assert(offsetof(XBluetoothLEDevice, smp) == 32, "SMPClient at +32");

typedef struct { uint64_t address; const char* name; int8_t rssi; uint32_t passkey; uint8_t boot; } Peripheral;

static uint8_t plugged;
static int peripheralCount;
static Peripheral peripherals[MAX_ITEMS];

static Peripheral* findPeripheral(uint64_t address) {
  for (int i = 0; i < peripheralCount; i++)
    if (peripherals[i].address == address)
      return &peripherals[i];
  return NULL;
}

static int findBond(XBluetoothLEAdapter* adapter, uint64_t address) {
  for (int i = 0; i < adapter->bondCount; i++)
    if (adapter->bonds[i] == address)
      return i;
  return -1;
}

static void setState(XBluetoothLEDevice* device, int32_t state) {
  device->state = state;
  if (device->adapter->scanner)
    device->adapter->scanner->connectionStateChanged(device->listener, state);
}

void SimPlugAdapter(uint8_t value) { plugged = value; }

void SimAddPeripheral(uint64_t address, const char* name, int8_t rssi, uint32_t passkey, uint8_t boot) {
  Peripheral* p = findPeripheral(address);
  if (!p && peripheralCount < MAX_ITEMS)
    p = &peripherals[peripheralCount++];
  if (p)
    *p = (Peripheral){ address, strdup(name), rssi, passkey, boot };
}

uint8_t IsAdapterAvailable(void) { return plugged; }

XBluetoothLEAdapter* AdapterCreate(void) { return calloc(1, sizeof(XBluetoothLEAdapter)); }

void AdapterStart(XBluetoothLEAdapter* adapter, XBluetoothLEScannerBase* scanner) {
  adapter->scanner = scanner;
  adapter->started = plugged;
  if (!scanner)
    return;
  scanner->controllerStateChanged(scanner, plugged);
  for (int i = 0; plugged && i < peripheralCount; i++)
    for (uint8_t scanResponse = 0; scanResponse < 2; scanResponse++)
      scanner->advertisementReceived(scanner, peripherals[i].address, peripherals[i].name, peripherals[i].rssi, scanResponse);
}

void AdapterStop(XBluetoothLEAdapter* adapter, XBluetoothLEScannerBase* scanner) { adapter->started = 0; }

void AdapterDeleteBond(XBluetoothLEAdapter* adapter, uint64_t address) {
  int i = findBond(adapter, address);
  if (i >= 0)
    adapter->bonds[i] = adapter->bonds[--adapter->bondCount];
}

void ResetDevice(Host* host) {
  XBluetoothLEAdapter* adapter = (XBluetoothLEAdapter*)((uint8_t*)host - offsetof(XBluetoothLEAdapter, host));
  if (!host->resetRequested)
    return;
  host->resetRequested = 0;
  if (adapter->scanner) {
    adapter->scanner->controllerStateChanged(adapter->scanner, 0);
    adapter->scanner->controllerStateChanged(adapter->scanner, plugged);
  }
}

XBluetoothLEDevice* DeviceCreate(XBluetoothLEAdapter* adapter, uint64_t address, void* listener) {
  XBluetoothLEDevice* device = calloc(1, sizeof(XBluetoothLEDevice));
  *device = (XBluetoothLEDevice){ address, adapter, listener };
  return device;
}

void DeviceConnect(XBluetoothLEDevice* device) {
  XBluetoothLEAdapter* adapter = device->adapter;
  if (!adapter->started || !findPeripheral(device->address)) {
    setState(device, Disconnected);
    return;
  }
  setState(device, Connecting);
  setState(device, Connected);
  if (findBond(adapter, device->address) >= 0) {
    adapter->scanner->bondStateChanged(device->listener, Bonded);
  } else {
    device->smp.passkeyPending = 1;
    adapter->scanner->passkeyRequested(adapter->scanner, device, device->address);
  }
}

void SMPPassKeyEntry(SMPClient* smp, uint32_t key) {
  XBluetoothLEDevice* device = (XBluetoothLEDevice*)((uint8_t*)smp - offsetof(XBluetoothLEDevice, smp));
  if (!smp->passkeyPending)
    return;
  XBluetoothLEAdapter* adapter = device->adapter;
  Peripheral* p = findPeripheral(device->address);
  smp->passkeyPending = 0;
  if (p && p->passkey == key) {
    if (findBond(adapter, device->address) < 0 && adapter->bondCount < MAX_ITEMS)
      adapter->bonds[adapter->bondCount++] = device->address;
    adapter->scanner->bondStateChanged(device->listener, Bonded);
  } else {
    adapter->scanner->bondStateChanged(device->listener, NotBonded);
    setState(device, Disconnected);
  }
}

void DeviceDisconnect(XBluetoothLEDevice* device, int32_t option) {
  device->smp.passkeyPending = 0;
  if (device->state != Disconnected)
    setState(device, Disconnected);
}

void DeviceReconnect(XBluetoothLEDevice* device) { DeviceDisconnect(device, 0); DeviceConnect(device); }

void DeviceRemove(XBluetoothLEDevice* device) { free(device); }

void Delete(void* pointer, uint32_t size) { free(pointer); }

uint16_t DeviceDiscoverCharacteristic(XBluetoothLEDevice* device) { return CSR_CHARACTERISTIC; }

uint16_t DeviceGetMtu(XBluetoothLEDevice* device) { return 23; }

void DeviceReadCharacteristic(XBluetoothLEDevice* device, uint16_t handle) {
  Peripheral* p = findPeripheral(device->address);
  uint8_t value[2] = { 0, p && p->boot };
  device->adapter->scanner->characteristicValueRead(device->listener, p != NULL, value);
}

// The peripheral echoes what is written to its CSR characteristic as a notification
void DeviceWriteCharacteristic(XBluetoothLEDevice* device, uint16_t handle, const void* data, uint8_t size, void* context) {
  XBluetoothLEScannerBase* scanner = device->adapter->scanner;
  uint8_t ok = device->state == Connected && handle == CSR_CHARACTERISTIC;
  if (ok)
    scanner->characteristicNotification(device->listener, handle, data, size);
  scanner->characteristicValueWritten(device->listener, ok, context);
}
