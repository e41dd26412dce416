/*
 * Android launcher activity for the MAUI app, fixed to portrait, that handles screen size,
 * orientation, UI-mode and density changes without restarting.
 */
using Android.App;
using Android.Content.PM;

namespace TraceTrainerNet8;

[Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density, ScreenOrientation = ScreenOrientation.Portrait)]
public class MainActivity : MauiAppCompatActivity
{
}
