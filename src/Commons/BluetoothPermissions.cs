/*
 * Supplies the Android permissions that a MAUI Bluetooth permission check requests, chosen by the
 * device's major OS version each time RequiredPermissions is read.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;

namespace TraceTrainerNet8.Commons
{
    public class BluetoothPermissions : Permissions.BasePlatformPermission
    {
        public override (string androidPermission, bool isRuntime)[] RequiredPermissions
            => GetRequiredPermissions();

        private (string androidPermission, bool isRuntime)[] GetRequiredPermissions()
        {
            List<(string androidPermission, bool isRuntime)> results = new();

            // Android 12 and later use the scan and connect permissions plus fine location; every
            // entry is flagged as a runtime permission.
            if (DeviceInfo.Version.Major >= 12)
            {
                results.Add((global::Android.Manifest.Permission.BluetoothScan, true));

                results.Add((global::Android.Manifest.Permission.BluetoothConnect, true));

                results.Add((global::Android.Manifest.Permission.AccessFineLocation, true));
            }
            else if (DeviceInfo.Version.Major < 12)
            {
                // Older versions take the legacy Bluetooth and admin permissions with both
                // location levels; this branch covers every remaining version.
                results.Add((global::Android.Manifest.Permission.Bluetooth, true));

                results.Add((global::Android.Manifest.Permission.BluetoothAdmin, true));

                results.Add((global::Android.Manifest.Permission.AccessCoarseLocation, true));

                results.Add((global::Android.Manifest.Permission.AccessFineLocation, true));
            }

            return results.ToArray();
        }
    }
}
