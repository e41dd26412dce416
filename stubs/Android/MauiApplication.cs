// Stand-in for Android's application class, Microsoft.Maui.MauiApplication, which needs the Android
// workload. OnCreate does what Android's start does for the app here: it makes PHONE (the folder named
// by $PHONE_DIR, default ./phone) the phone's storage, installs the phone stand-ins into MAUI
// Essentials, builds the app and gives it an application handler.
using System.Reflection;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices.Sensors;

namespace Microsoft.Maui
{
    public abstract class MauiApplication : IPlatformApplication
    {
        protected MauiApplication()
        {
            Current = this;
        }

        public static MauiApplication Current { get; private set; }

        public IServiceProvider Services { get; protected set; }

        public IApplication Application { get; protected set; }

        protected abstract MauiApp CreateMauiApp();

        public virtual void OnCreate()
        {
            var data = Directory.CreateDirectory(Path.Combine(Phone.Folder, "data")).FullName;
            // Environment.SpecialFolder.LocalApplicationData reads XDG_DATA_HOME here.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);

            Install(typeof(Preferences), "SetDefault", new PhonePreferences());
            Install(typeof(Clipboard), "SetDefault", new PhoneClipboard());
            Install(typeof(Share), "SetDefault", new PhoneShare());
            Install(typeof(FileSystem), "SetCurrent", new PhoneFileSystem());
            Install(typeof(Geolocation), "SetDefault", new PhoneGeolocation());
            Install(typeof(MainThread), "SetCustomImplementation", (Func<bool>)(() => true), (Action<Action>)(action => action()));
            DispatcherProvider.SetCurrent(new PhoneDispatcherProvider());

            Services = CreateMauiApp().Services;
            IPlatformApplication.Current = this;
            Application = Services.GetRequiredService<IApplication>();
            Application.Handler = new PhoneApplicationHandler();
        }

        /// <summary>
        /// Essentials sets its implementations through internal members only.
        /// </summary>
        static void Install(Type essentials, string setter, params object[] arguments)
        {
            essentials.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, arguments);
        }
    }

    static class Phone
    {
        public static string Folder => Path.GetFullPath(Environment.GetEnvironmentVariable("PHONE_DIR") ?? "./phone");

        public static string Sub(string name) => Directory.CreateDirectory(Path.Combine(Folder, name)).FullName;
    }

    /// <summary>
    /// The platform side of the Application: Quit ends the run.
    /// </summary>
    class PhoneApplicationHandler : IElementHandler
    {
        public object PlatformView => null;

        public IElement VirtualView { get; private set; }

        public IMauiContext MauiContext { get; private set; }

        public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;

        public void SetVirtualView(IElement view) => VirtualView = view;

        public void UpdateValue(string property)
        {
        }

        public void Invoke(string command, object args = null)
        {
            if (command == "Terminate")
            {
                Console.Out.Flush();
                Environment.Exit(0);
            }
        }

        public void DisconnectHandler() => VirtualView = null;
    }
}
