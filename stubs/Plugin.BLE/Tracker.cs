// Stand-in for the GPS trackers themselves: each entry of PHONE/devices.json is one tracker in range,
// with its power, position and stored records. A write to its WRITE characteristic is answered with
// notifications on NOTIFY, computed from those records as the tracker protocol lays them out.
using System.Text.Json;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE
{
    class TrackerFile
    {
        static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

        public bool On { get; set; } = true;
        public List<TrackerInfo> Devices { get; set; } = new();

        static string FilePath => Path.Combine(Path.GetFullPath(Environment.GetEnvironmentVariable("PHONE_DIR") ?? "./phone"), "devices.json");

        public static TrackerFile Load()
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<TrackerFile>(File.ReadAllText(FilePath), Options) : new TrackerFile();
        }

        public void Save()
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Options));
        }
    }

    class TrackerInfo
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public int Rssi { get; set; }
        public int Power { get; set; }
        public double[] Position { get; set; } = [0, 0];
        /// <summary>False: the device doesn't offer the trackers' service.</summary>
        public bool Service { get; set; } = true;
        public List<TrackerRecord> Records { get; set; } = new();
    }

    class TrackerRecord
    {
        public int Id { get; set; }
        public int State { get; set; }
        public DateTime Date { get; set; }
        /// <summary>Latitude, longitude, second of the day.</summary>
        public List<double[]> Points { get; set; } = new();
    }

    class Tracker : IDevice
    {
        readonly TrackerInfo _info;
        readonly TrackerService _service;

        public Tracker(TrackerInfo info)
        {
            _info = info;
            _service = new TrackerService(this);
            var manufacturerData = new byte[15];
            manufacturerData[14] = (byte)(info.Power & 0xFF);
            AdvertisementRecords = [new AdvertisementRecord(AdvertisementRecordType.ManufacturerSpecificData, manufacturerData)];
        }

        public Guid Id => _info.Id;
        public string Name => _info.Name;
        public int Rssi => _info.Rssi;
        public IList<AdvertisementRecord> AdvertisementRecords { get; }

        public Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default)
        {
            return Task.FromResult<IService>(id == TrackerService.ServiceId && _info.Service ? _service : null);
        }

        /// <summary>
        /// The notifications that answer one request; an unknown request or record gets none.
        /// </summary>
        internal List<byte[]> Answer(byte[] request)
        {
            var answers = new List<byte[]>();
            if (request.Length == 0)
            {
                return answers;
            }
            switch (request[0])
            {
                case 0x20:
                    answers.Add([0x21, 0, .. BitConverter.GetBytes((ushort)_info.Power)]);
                    break;
                case 0x3A:
                    answers.Add([0x3B, 0x01, .. Coordinate(_info.Position[0]), .. Coordinate(_info.Position[1])]);
                    break;
                case 0x30:
                    var summary = new List<byte> { 0x31 };
                    foreach (var record in _info.Records.Where(x => x.Points.Count > 0))
                    {
                        summary.AddRange(BitConverter.GetBytes(record.Date.Day * 100 + record.Date.Month));
                        summary.AddRange(BitConverter.GetBytes((int)(record.Points[0][2] * 1000)));
                        summary.AddRange(BitConverter.GetBytes(0));
                        summary.AddRange(BitConverter.GetBytes((int)(record.Points[^1][2] * 1000)));
                        summary.AddRange(BitConverter.GetBytes((ushort)record.Points.Count));
                        summary.AddRange(BitConverter.GetBytes((ushort)record.Id));
                        summary.Add((byte)record.State);
                    }
                    answers.Add(summary.ToArray());
                    break;
                case 0x32 when request.Length >= 3:
                    var plain = FindRecord(request);
                    for (int i = 0; plain != null && i * 14 < plain.Points.Count; i++)
                    {
                        var package = new List<byte> { 0x33 };
                        package.AddRange(BitConverter.GetBytes((ushort)i));
                        foreach (var point in plain.Points.Skip(i * 14).Take(14))
                        {
                            package.AddRange(BitConverter.GetBytes((int)(point[2] * 1000)));
                            package.AddRange(Coordinate(point[0]));
                            package.AddRange(Coordinate(point[1]));
                        }
                        answers.Add(package.ToArray());
                    }
                    break;
                case 0x42 when request.Length >= 3:
                    var compressed = FindRecord(request);
                    if (compressed != null)
                    {
                        answers.AddRange(Compress(compressed));
                    }
                    break;
                case 0xFE when request.Length >= 3 && request[1] == 0xFE && request[2] == 0xFE:
                    _info.Records.Clear();
                    var file = TrackerFile.Load();
                    file.Devices.Where(x => x.Id == Id).ToList().ForEach(x => x.Records.Clear());
                    file.Save();
                    break;
            }
            return answers;
        }

        TrackerRecord FindRecord(byte[] request)
        {
            int id = BitConverter.ToUInt16(request, 1);
            return _info.Records.FirstOrDefault(x => x.Id == id && x.Points.Count > 0);
        }

        static int Units(double degrees) => (int)Math.Round(degrees * 6000000);

        static byte[] Coordinate(double degrees) => BitConverter.GetBytes(Units(degrees));

        /// <summary>
        /// Each notification is a header (start in half-seconds from the first point, position), then
        /// one step per point as (Δlat/8, Δlon/8) signed bytes; k empty half-seconds before a point are
        /// (-128, k-1). A step that doesn't fit starts a new notification.
        /// </summary>
        static List<byte[]> Compress(TrackerRecord record)
        {
            var packages = new List<byte[]>();
            List<byte> current = null;
            int lastHalf = 0, lat = 0, lon = 0;
            double firstSecond = record.Points[0][2];
            foreach (var point in record.Points)
            {
                int half = (int)Math.Round((point[2] - firstSecond) * 2);
                int gap = half - lastHalf - 1;
                int dLat = (int)Math.Round((Units(point[0]) - lat) / 8.0);
                int dLon = (int)Math.Round((Units(point[1]) - lon) / 8.0);
                bool fits = current != null && gap >= 0 && gap <= 256
                    && dLat is >= -127 and <= 127 && dLon is >= -128 and <= 127;
                if (fits)
                {
                    if (gap > 0)
                    {
                        current.AddRange([0x80, (byte)(gap - 1)]);
                    }
                    current.AddRange([(byte)(sbyte)dLat, (byte)(sbyte)dLon]);
                    lat += dLat * 8;
                    lon += dLon * 8;
                }
                else
                {
                    if (current != null)
                    {
                        packages.Add(current.ToArray());
                    }
                    lat = Units(point[0]);
                    lon = Units(point[1]);
                    current = [0x43, .. BitConverter.GetBytes((ushort)half), .. BitConverter.GetBytes(lat), .. BitConverter.GetBytes(lon)];
                }
                lastHalf = half;
            }
            packages.Add(current.ToArray());
            return packages;
        }
    }

    class TrackerService : IService
    {
        internal static readonly Guid ServiceId = Guid.Parse("6E400001-B5A3-F393-E0A9-E50E24DCCA9E");
        static readonly Guid NotifyId = Guid.Parse("6E400003-B5A3-F393-E0A9-E50E24DCCA9E");
        static readonly Guid WriteId = Guid.Parse("6E400002-B5A3-F393-E0A9-E50E24DCCA9E");

        readonly Characteristic _notify;
        readonly Characteristic _write;

        public TrackerService(Tracker tracker)
        {
            Device = tracker;
            _notify = new Characteristic(this, NotifyId, null);
            _write = new Characteristic(this, WriteId, _notify);
        }

        public IDevice Device { get; }

        public Task<ICharacteristic> GetCharacteristicAsync(Guid id)
        {
            return Task.FromResult<ICharacteristic>(id == NotifyId ? _notify : id == WriteId ? _write : null);
        }
    }

    class Characteristic : ICharacteristic
    {
        readonly Characteristic _notify;

        public Characteristic(IService service, Guid id, Characteristic notify)
        {
            Service = service;
            Id = id;
            _notify = notify;
        }

        public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

        public Guid Id { get; }
        public byte[] Value { get; private set; }
        public IService Service { get; }
        public CharacteristicWriteType WriteType { get; set; }

        /// <summary>
        /// Does nothing in this stub, unlike Plugin.BLE, where it must be called to get
        /// notifications; here ValueUpdated fires after every write whether or not it was called.
        /// </summary>
        public Task StartUpdatesAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        /// <summary>
        /// The tracker's answers arrive later, one after the other, as notifications.
        /// </summary>
        public Task<bool> WriteAsync(byte[] data, CancellationToken cancellationToken = default)
        {
            // cancellationToken and WriteType are ignored and the result is always true in this
            // stub, whereas a Plugin.BLE write can be cancelled and reports how the device took
            // it.
            var answers = ((Tracker)Service.Device).Answer(data);
            _ = Task.Run(async () =>
            {
                foreach (var answer in answers)
                {
                    await Task.Delay(20);
                    _notify.Notify(answer);
                }
            });
            return Task.FromResult(true);
        }

        void Notify(byte[] value)
        {
            Value = value;
            ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs { Characteristic = this });
        }
    }
}
