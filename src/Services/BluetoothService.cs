/*
 * Wraps an IBluetoothStore so that every public operation awaits TimeDelayUtil.DelayFunc(100)
 * before each store call it forwards to. The composite commands (SendDevicePowerOrder,
 * SendCurrentGPSOrder, SendCurrentHistoryListOrder, SendClearHistoryOrder) run a fixed sequence.
 * ScanBluetoothDevice first disconnects every device and then starts a scan.
 * ConnectBluetoothDevice then connects to the device and fetches its service. Finally one or more
 * SendOrder calls send a BluetoothRequestProtocols command. SendOrder and SendCurrentHistoryOrder
 * neither scan nor connect, so they send over whatever connection the store currently holds.
 */
using TraceTrainerNet8.Commons;
using TraceTrainerNet8.Stores;

namespace TraceTrainerNet8.Services
{
    public class BluetoothService
    {
        public IBluetoothStore BluetoothStore { get;}
        public BluetoothService(IBluetoothStore bluetoothStore)
        {
            BluetoothStore = bluetoothStore;
        }


        public async Task<bool> CheckAndRequestBluetoothPermissionAsync() {
            await TimeDelayUtil.DelayFunc(100);
            return await BluetoothStore.CheckAndRequestBluetoothPermissionAsync();
        }

        public async Task<bool> CheckBluetoothEnable()
        {
            await TimeDelayUtil.DelayFunc(100);
            return await BluetoothStore.IsBluetoothEnable();
        }

        public async Task<bool> OpenBluetooth()
        {
            await TimeDelayUtil.DelayFunc(100);
            return await BluetoothStore.OpenBluetooth();
        }

        public async Task ScanBluetoothDevice()
        {
            //扫描之前先断开所有连接
            await TimeDelayUtil.DelayFunc(100);
            await BluetoothStore.DisconnectAllDevices();
            //执行扫描
            await TimeDelayUtil.DelayFunc(100);
            await BluetoothStore.StartScanAsync();
        }

        public async Task ConnectBluetoothDevice(string uuid)
        {
            // Guid.Parse throws FormatException for text that is not a GUID, and
            // ArgumentNullException for null, before any delay or store call, so bad input never
            // reaches ConnectDeviceAsync.
            var guid = Guid.Parse(uuid);
            await TimeDelayUtil.DelayFunc(100);
            await BluetoothStore.ConnectDeviceAsync(guid);
            await TimeDelayUtil.DelayFunc(100);
            // The service lookup uses the same guid and starts only after ConnectDeviceAsync has
            // completed.
            await BluetoothStore.GetBluetoothServiceAsync(guid);
        }

        public async Task SendOrder(byte[] order)
        {
            await TimeDelayUtil.DelayFunc(100);
            await BluetoothStore.SendDataAsync(order);
        }


        /// <summary>
        /// Drops existing connections, rescans, connects to uuid and then sends
        /// GET_VERSION_POWER_GPSSTATE once.
        /// </summary>
        public async Task SendDevicePowerOrder(string uuid)
        {
            //先执行扫描、连接后发送命令
            await TimeDelayUtil.DelayFunc(100);
            await ScanBluetoothDevice();
            await TimeDelayUtil.DelayFunc(100);
            await ConnectBluetoothDevice(uuid);
            await TimeDelayUtil.DelayFunc(100);
            await SendOrder(BluetoothRequestProtocols.GET_VERSION_POWER_GPSSTATE);
        }

        public async Task SendCurrentGPSOrder(string uuid)
        {
            //先执行扫描、连接后发送命令
            await TimeDelayUtil.DelayFunc(100);
            await ScanBluetoothDevice();
            await TimeDelayUtil.DelayFunc(100);
            await ConnectBluetoothDevice(uuid);
            // The loop runs on a thread-pool thread because Thread.Sleep blocks. Each of the ten
            // iterations waits 1000 ms and then sends GET_LATITUDE_LONGITUDE, so the returned task
            // finishes only after about ten seconds and ten sends.
            await Task.Run(async () =>
            {
                for (int i = 0;i < 10;i++)
                { 
                    Thread.Sleep(1000);
                    await SendOrder(BluetoothRequestProtocols.GET_LATITUDE_LONGITUDE);
                }
            });
        }

        public async Task SendCurrentHistoryListOrder(string uuid,bool isReScan = true)
        {
            // With isReScan false, existing connections are not dropped and no scan is started,
            // but the connect step below still runs for uuid.
            if (isReScan)
            {
                //先执行扫描、连接后发送命令
                await TimeDelayUtil.DelayFunc(100);
                await ScanBluetoothDevice();
            }
            await TimeDelayUtil.DelayFunc(100);
            await ConnectBluetoothDevice(uuid);
            await TimeDelayUtil.DelayFunc(100);
            await SendOrder(BluetoothRequestProtocols.GET_FILESUMMARY);
        }

        public async Task SendCurrentHistoryOrder(int id,bool isUseCompress)
        {
            // The order is the chosen prefix followed by id.Get2Bytes(), with isUseCompress
            // selecting GET_PERSISTENT_GPS_DATA_COMPRESS over GET_PERSISTENT_GPS_DATA. Nothing
            // here scans or connects, so it goes out over the store's current connection.
            byte[] order = [];
            if (isUseCompress)
            {
                order = BluetoothRequestProtocols.GET_PERSISTENT_GPS_DATA_COMPRESS.Concat(id.Get2Bytes()).ToArray();
            }
            else
            {
                order = BluetoothRequestProtocols.GET_PERSISTENT_GPS_DATA.Concat(id.Get2Bytes()).ToArray();
            }
            await TimeDelayUtil.DelayFunc(100);
            await SendOrder(order);
        }

        public async Task DisconnectAllDevices()
        {
            await TimeDelayUtil.DelayFunc(100);
            await BluetoothStore.DisconnectAllDevices();
        }

        public async Task SendClearHistoryOrder(string uuid)
        {
            //先执行扫描、连接后发送命令
            await TimeDelayUtil.DelayFunc(100);
            await ScanBluetoothDevice();
            await TimeDelayUtil.DelayFunc(100);
            await ConnectBluetoothDevice(uuid);
            await TimeDelayUtil.DelayFunc(100);
            await SendOrder(BluetoothRequestProtocols.GET_CLEAR_HISTORY);
        }
    }
}
