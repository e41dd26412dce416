#if ANDROID
using TraceTrainerNet8.Commons;
#endif

namespace TraceTrainerNet8.Stores;

/// <summary>
/// The app's Bluetooth store: on Android the scan and connect permissions are checked, and asked
/// for when missing.
/// </summary>
public class BluetoothStore : BluetoothStoreCore
{
#if ANDROID
    public override async Task<bool> CheckAndRequestBluetoothPermissionAsync()
    {
        var status = await Permissions.CheckStatusAsync<BluetoothPermissions>();
        if (status != PermissionStatus.Granted)
        {
            status = await Permissions.RequestAsync<BluetoothPermissions>();
        }
        return status == PermissionStatus.Granted;
    }
#endif
}
