// Stand-ins for the phone services of MAUI Essentials, over the PHONE folder: Preferences
// (preferences.json), Clipboard (clipboard.txt), Share (into shared/), FileSystem (cache/; the app
// package files are those beside the program), Geolocation (gps.txt, "lat,lon"; no file, no fix) and
// the main thread's dispatcher.
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Dispatching;

namespace Microsoft.Maui
{
    class PhonePreferences : IPreferences
    {
        static string FilePath => Path.Combine(Phone.Folder, "preferences.json");

        static JsonObject Load() => File.Exists(FilePath) ? JsonNode.Parse(File.ReadAllText(FilePath)).AsObject() : new JsonObject();

        static string Key(string key, string sharedName) => sharedName == null ? key : $"{sharedName}/{key}";

        public bool ContainsKey(string key, string sharedName = null)
        {
            lock (this) return Load().ContainsKey(Key(key, sharedName));
        }

        public void Remove(string key, string sharedName = null)
        {
            lock (this)
            {
                var all = Load();
                all.Remove(Key(key, sharedName));
                Save(all);
            }
        }

        /// <summary>
        /// This stub ignores sharedName and empties every key, whereas MAUI's
        /// Preferences.Clear(sharedName) clears only the named shared container.
        /// </summary>
        public void Clear(string sharedName = null)
        {
            lock (this) Save(new JsonObject());
        }

        public void Set<T>(string key, T value, string sharedName = null)
        {
            lock (this)
            {
                var all = Load();
                all[Key(key, sharedName)] = JsonSerializer.SerializeToNode(value);
                Save(all);
            }
        }

        public T Get<T>(string key, T defaultValue, string sharedName = null)
        {
            lock (this)
            {
                var value = Load()[Key(key, sharedName)];
                return value == null ? defaultValue : value.Deserialize<T>();
            }
        }

        static void Save(JsonObject all)
        {
            Directory.CreateDirectory(Phone.Folder);
            File.WriteAllText(FilePath, all.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    class PhoneClipboard : IClipboard
    {
        static string FilePath => Path.Combine(Phone.Folder, "clipboard.txt");

        public event EventHandler<EventArgs> ClipboardContentChanged;

        public bool HasText => File.Exists(FilePath) && File.ReadAllText(FilePath).Length > 0;

        public Task<string> GetTextAsync() => Task.FromResult(File.Exists(FilePath) ? File.ReadAllText(FilePath) : null);

        public Task SetTextAsync(string text)
        {
            if (text == null)
            {
                File.Delete(FilePath);
            }
            else
            {
                Directory.CreateDirectory(Phone.Folder);
                File.WriteAllText(FilePath, text);
            }
            ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// The share sheet: what is shared lands in PHONE/shared/.
    /// </summary>
    class PhoneShare : IShare
    {
        public async Task RequestAsync(ShareTextRequest request)
        {
            var name = (request.Title ?? "text") + ".txt";
            await File.WriteAllTextAsync(Path.Combine(Phone.Sub("shared"), name), request.Text);
            Console.WriteLine($"# shared: {request.Title} {name}");
        }

        public Task RequestAsync(ShareFileRequest request) => Copy(request.Title, request.File);

        public async Task RequestAsync(ShareMultipleFilesRequest request)
        {
            foreach (var file in request.Files)
            {
                await Copy(request.Title, file);
            }
        }

        static Task Copy(string title, ShareFile file)
        {
            File.Copy(file.FullPath, Path.Combine(Phone.Sub("shared"), file.FileName), true);
            Console.WriteLine($"# shared: {title} {file.FileName}");
            return Task.CompletedTask;
        }
    }

    class PhoneFileSystem : IFileSystem
    {
        public string CacheDirectory => Phone.Sub("cache");

        public string AppDataDirectory => Phone.Sub("data");

        static string PackageFile(string filename) => Path.Combine(AppContext.BaseDirectory, "Resources", "Raw", filename);

        public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(PackageFile(filename)));

        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(PackageFile(filename)));
    }

    /// <summary>
    /// The phone's GPS: PHONE/gps.txt holds "latitude,longitude"; without it there is no fix.
    /// </summary>
    class PhoneGeolocation : IGeolocation
    {
        static string FilePath => Path.Combine(Phone.Folder, "gps.txt");

        public event EventHandler<GeolocationLocationChangedEventArgs> LocationChanged;
        public event EventHandler<GeolocationListeningFailedEventArgs> ListeningFailed;

        public bool IsListeningForeground => false;

        public bool IsEnabled => true;

        public Task<Location> GetLastKnownLocationAsync() => GetLocationAsync(null, default);

        public Task<Location> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken)
        {
            if (!File.Exists(FilePath))
            {
                return Task.FromResult<Location>(null);
            }
            var parts = File.ReadAllText(FilePath).Split(',');
            return Task.FromResult(new Location(double.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// This stub never listens: it returns false and never raises LocationChanged, whereas MAUI
        /// starts location updates.
        /// </summary>
        public Task<bool> StartListeningForegroundAsync(GeolocationListeningRequest request) => Task.FromResult(false);

        public void StopListeningForeground()
        {
        }
    }

    /// <summary>
    /// Every thread counts as the main thread: work is run where it is asked for.
    /// </summary>
    class PhoneDispatcherProvider : IDispatcherProvider
    {
        readonly PhoneDispatcher _dispatcher = new();

        public IDispatcher GetForCurrentThread() => _dispatcher;
    }

    class PhoneDispatcher : IDispatcher
    {
        public bool IsDispatchRequired => false;

        /// <summary>
        /// The action runs at once on the calling thread, whereas a MAUI dispatcher queues it onto
        /// its own UI thread; DispatchDelayed and the timer's Tick likewise run on thread-pool or
        /// timer threads.
        /// </summary>
        public bool Dispatch(Action action)
        {
            action();
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            Task.Delay(delay).ContinueWith(_ => action());
            return true;
        }

        public IDispatcherTimer CreateTimer() => new PhoneDispatcherTimer();
    }

    class PhoneDispatcherTimer : IDispatcherTimer
    {
        readonly System.Timers.Timer _timer = new();

        public PhoneDispatcherTimer()
        {
            _timer.Elapsed += (sender, e) => Tick?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler Tick;

        public TimeSpan Interval
        {
            get => TimeSpan.FromMilliseconds(_timer.Interval);
            set => _timer.Interval = value.TotalMilliseconds;
        }

        public bool IsRepeating
        {
            get => _timer.AutoReset;
            set => _timer.AutoReset = value;
        }

        public bool IsRunning => _timer.Enabled;

        public void Start() => _timer.Start();

        public void Stop() => _timer.Stop();
    }
}
