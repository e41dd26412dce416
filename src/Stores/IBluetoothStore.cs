/*
 * Declares async Bluetooth operations; the connect, disconnect, service and send calls return only
 * a Task, and OnDataReceive is a Func event whose handlers get a MetaData.ReceiveDataType and an
 * object array and each return a Task.
 */
using TraceTrainerNet8.Commons;

namespace TraceTrainerNet8.Stores
{
    public interface IBluetoothStore
    {
        Task<bool> CheckAndRequestBluetoothPermissionAsync();
        /// <summary>
        /// 蓝牙功能是否开启
        /// </summary>
        /// <returns></returns>
        Task<bool> IsBluetoothEnable();
        /// <summary>
        /// 开启蓝牙功能
        /// </summary>
        /// <returns></returns>
        Task<bool> OpenBluetooth();
        Task<bool> StartScanAsync();
        Task ConnectDeviceAsync(Guid guid);
        Task DisconnectAllDevices();
        Task GetBluetoothServiceAsync(Guid guid);
        Task SendDataAsync(byte[] bytes);
        // Bluetooth INTERACT use global event
        event Func<MetaData.ReceiveDataType, object[], Task> OnDataReceive;
    }
}
