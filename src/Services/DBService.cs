/*
 * Reads and writes the app's records through an injected IDBStore; each method names the table it
 * touches and passes the call on. Most Modify methods go through InsertOrUpdate, which picks
 * insert or update from the record's Id, while ModifySummary always updates. A HistorySummary
 * points at its full TTResult through IdFromTTResult. The delete, read and share methods follow
 * that link, and ReadFixTTResultById reshapes the stored TTResult with the summary's range, times,
 * map and owner. MockData writes one linked sample of each record kind, in the order their links
 * need.
 */
using TraceTrainerNet8.Commons;
using TraceTrainerNet8.Exceptions;
using TraceTrainerNet8.Models;
using TraceTrainerNet8.Stores;
using static TraceTrainerNet8.Commons.MetaData;
using Device = TraceTrainerNet8.Models.Device;

namespace TraceTrainerNet8.Services
{
    /// <summary>
    /// Reads and writes the app's records in the local database. Modify… inserts a record whose Id
    /// is 0 and updates any other.
    /// </summary>
    public class DBService
    {
        /// <summary>
        /// History and race summaries use the table names kept here; the other tables take theirs
        /// from DBStore's constants.
        /// </summary>
        private const string TABLE_HISTORYSUMMARY = "HistorySummary";
        private const string TABLE_RACESUMMARY = "RaceSummary";

        /// <summary>
        /// Every read and write goes through this store; the service keeps no other state.
        /// </summary>
        private readonly IDBStore _dbStore;

        public DBService(IDBStore dbStore)
        {
            _dbStore = dbStore;
        }

        public async Task<List<Member>> ReadMemberList()
        {
            return await _dbStore.SelectsAsync<Member>(DBStore.TABLE_MEMBER);
        }

        public async Task<List<Device>> ReadBluetoothDeviceList()
        {
            return await _dbStore.SelectsAsync<Device>(DBStore.TABLE_DEVICE);
        }

        public async Task<List<MapInfo>> ReadMapList()
        {
            return await _dbStore.SelectsAsync<MapInfo>(DBStore.TABLE_MAPINFO);
        }

        public async Task<List<HistorySummary>> ReadTTResultSummaryList()
        {
            return await _dbStore.SelectsAsync<HistorySummary>(TABLE_HISTORYSUMMARY);
        }

        public async Task<List<RaceSummary>> ReadRaceList()
        {
            return await _dbStore.SelectsAsync<RaceSummary>(TABLE_RACESUMMARY);
        }

        public async Task<MapInfo> ReadMapInfoById(int id)
        {
            return await _dbStore.SelectAsync<MapInfo>(DBStore.TABLE_MAPINFO, id);
        }

        public async Task<Device> ReadBluetoothDeviceByUUID(string uuid)
        {
            // Finds the device by its UUID column rather than by Id; what comes back when no
            // device matches is up to the store.
            return await _dbStore.SelectAsync<Device>(DBStore.TABLE_DEVICE, nameof(Device.UUID), uuid);
        }

        public async Task ModifyMember(Member member)
        {
            await InsertOrUpdate(member, member.Id, DBStore.TABLE_MEMBER);
        }

        public async Task ModifyDeviceInfo(Device device)
        {
            await InsertOrUpdate(device, device.Id, DBStore.TABLE_DEVICE);
        }

        public async Task ModifyMap(MapInfo mapInfo)
        {
            await InsertOrUpdate(mapInfo, mapInfo.Id, DBStore.TABLE_MAPINFO);
        }

        public async Task ModifyRace(RaceSummary raceSummary)
        {
            await InsertOrUpdate(raceSummary, raceSummary.Id, TABLE_RACESUMMARY);
        }

        /// <summary>
        /// This always updates, unlike the other Modify methods, because a summary is first written
        /// by InsertHistorySummary.
        /// </summary>
        public async Task ModifySummary(HistorySummary summary)
        {
            await _dbStore.UpdateAsync(summary, TABLE_HISTORYSUMMARY);
        }

        /// <summary>
        /// This always inserts, whatever mapInfo.Id holds, whereas ModifyMap updates any map whose
        /// Id is not 0.
        /// </summary>
        public async Task AddNewMapInfo(MapInfo mapInfo)
        {
            await _dbStore.InsertAsync(mapInfo, DBStore.TABLE_MAPINFO);
        }

        /// <summary>
        /// Only the name changes; the stored corners stay as they are.
        /// </summary>
        public async Task EditMapName(MapInfo mapInfo)
        {
            // The stored map is read by Id and only MapName is copied onto it, so any other field
            // changed in mapInfo is dropped.
            var stored = await ReadMapInfoById(mapInfo.Id);
            stored.MapName = mapInfo.MapName;
            await _dbStore.UpdateAsync(stored, DBStore.TABLE_MAPINFO);
        }

        public async Task DeleteMember(int id)
        {
            await _dbStore.DeleteByIdAsync<Member>(DBStore.TABLE_MEMBER, id);
        }

        public async Task DeleteBluetoothDevice(int id)
        {
            await _dbStore.DeleteByIdAsync<Device>(DBStore.TABLE_DEVICE, id);
        }

        public async Task DeleteMap(int id)
        {
            await _dbStore.DeleteByIdAsync<MapInfo>(DBStore.TABLE_MAPINFO, id);
        }

        public async Task DeleteRace(int id)
        {
            await _dbStore.DeleteByIdAsync<RaceSummary>(TABLE_RACESUMMARY, id);
        }

        /// <summary>
        /// The summary and the full record it links to go together.
        /// </summary>
        public async Task DeleteSyncHistory(HistorySummary summary)
        {
            // The summary row goes first, then the TTResult it names by IdFromTTResult; if the
            // second delete throws, the summary is already gone.
            await _dbStore.DeleteByIdAsync<HistorySummary>(TABLE_HISTORYSUMMARY, summary.Id);
            await _dbStore.DeleteByIdAsync<TTResult>(DBStore.TABLE_TTRESULT, summary.IdFromTTResult);
        }

        public async Task<int> InsertTTResult(TTResult result)
        {
            // MockData stores this returned int as the summary's IdFromTTResult, the key that
            // ReadOriginalTTresultById later selects by.
            return await _dbStore.InsertAsync(result, DBStore.TABLE_TTRESULT);
        }

        public async Task InsertHistorySummary(HistorySummary summary)
        {
            await _dbStore.InsertAsync(summary, TABLE_HISTORYSUMMARY);
        }

        public async Task<TTResult> ReadOriginalTTresultById(HistorySummary summary)
        {
            return await _dbStore.SelectAsync<TTResult>(DBStore.TABLE_TTRESULT, summary.IdFromTTResult);
        }

        /// <summary>
        /// The stored record, trimmed to the summary's range and time, laid on its map and profiled
        /// for the member who owns it.
        /// </summary>
        public async Task<TTResult> ReadFixTTResultById(HistorySummary summary)
        {
            // A summary whose TTResult is not stored gives an OperationCodeException rather than a
            // null result.
            var result = await ReadOriginalTTresultById(summary)
                ?? throw new OperationCodeException(OperationCode.读取失败数据库中没有记录);
            // The owner is matched by name. With no member of that name, member is null; with
            // several, the first one in the list is used.
            var member = (await ReadMemberList()).FirstOrDefault(x => x.Name == summary.OwnerName);
            await result.SetMapAndMemberInfoAndFixTime(summary.UseRange, summary.StartSecondFromDay, summary.EndSecondFromDay, summary.RecordMap, member);
            return result;
        }

        /// <summary>
        /// Saves the summary with its RecordMap only when the record lies on that map.
        /// </summary>
        public async Task<bool> MapMapToHistory(HistorySummary summary)
        {
            var result = await ReadOriginalTTresultById(summary);
            // The record's HistoryPackages are tested against summary.RecordMap. When they fall
            // outside it, nothing is written and the caller gets false.
            if (!MapUtil.IsInMap(summary.RecordMap, result.HistoryPackages))
            {
                return false;
            }
            await ModifySummary(summary);
            return true;
        }

        public async Task<string> HidenShare(HistorySummary summary)
        {
            // Returns the TTResult row as raw JSON, selected by the store's "_id" column with the
            // summary's IdFromTTResult, without building a TTResult.
            return await _dbStore.GetRawJson(DBStore.TABLE_TTRESULT, "_id", summary.IdFromTTResult);
        }

        /// <summary>
        /// One sample of each kind: a member, their tracker, a football field, a one-minute record
        /// on that field and a race that uses it.
        /// </summary>
        public async Task MockData()
        {
            var member = new Member { Name = "Mock", Height = 175, Weight = 70, Age = 20, Position = "Mock" };
            // The new member goes through InsertOrUpdate, and the device then copies member.Name
            // and member.Id as they stand after that call.
            await ModifyMember(member);
            var device = new Device { Name = "$ACT-MOCK", UUID = Guid.NewGuid().ToString(), OwnerName = member.Name, IdFromOwner = member.Id };
            await ModifyDeviceInfo(device);

            // A 60 m × 100 m field, north up, around its centre.
            double latitude = 30.0, longitude = 120.0;
            // These are degrees per metre. 1/111000 ≈ 9.01e-6 degrees of latitude, and at latitude
            // 30 the cosine is 0.866, so 1/(111000 × 0.866) ≈ 1.04e-5 degrees of longitude.
            double latitudeM = 1 / 111000d, longitudeM = 1 / (111000d * Math.Cos(latitude * Math.PI / 180));
            // TopLeft is the centre plus 50 m north and 30 m west; the other corners flip those
            // signs, so the 20 m circle below lies inside the field.
            var map = new MapInfo
            {
                MapName = "Mock",
                MapType = (int)MapType.足球场,
                TopLeft = new SimpleLocation(latitude + 50 * latitudeM, longitude - 30 * longitudeM),
                TopRight = new SimpleLocation(latitude + 50 * latitudeM, longitude + 30 * longitudeM),
                BottomRight = new SimpleLocation(latitude - 50 * latitudeM, longitude + 30 * longitudeM),
                BottomLeft = new SimpleLocation(latitude - 50 * latitudeM, longitude - 30 * longitudeM),
            };
            await ModifyMap(map);

            // One lap of a 20 m circle a minute, a point each second.
            const int startSecond = 36000, pointCount = 60;
            var result = new TTResult();
            // Points are cut into packages of 14. i runs 0, 14, 28, 42 and 56, which gives
            // packages 0 to 4, and Math.Min leaves the last one with only points 56 to 59.
            for (int i = 0; i < pointCount; i += 14)
            {
                var package = new HistoryPackage(i / 14);
                for (int j = i; j < Math.Min(i + 14, pointCount); j++)
                {
                    // j = 0 lies due east of the centre and j = 15 due north; the times run from
                    // 36000 to 36059.
                    double angle = 2 * Math.PI * j / pointCount;
                    package.AddSimpleLocation(new SimpleLocation(latitude + 20 * Math.Sin(angle) * latitudeM, longitude + 20 * Math.Cos(angle) * longitudeM)
                    {
                        TimeCountFromDaySecond = startSecond + j
                    });
                }
                result.AddHistoryPackage(package);
            }
            // The TTResult is inserted inside this initializer to get the key for IdFromTTResult.
            // EndSecondFromDay 36059 and DurationSecond 59 span the first point to the last, while
            // GPSInfoCount is 60 and PackageCount is 5.
            var summary = new HistorySummary
            {
                IdFromDevice = 1,
                IdFromTTResult = await InsertTTResult(result),
                UUID = device.UUID,
                Name = device.Name,
                OwnerName = member.Name,
                HistoryName = "Mock",
                StartDate = DateTime.Today,
                StartSecondFromDay = startSecond,
                EndSecondFromDay = startSecond + pointCount - 1,
                GPSInfoCount = pointCount,
                PackageCount = result.HistoryPackages.Count,
                DurationSecond = pointCount - 1,
                SyncDate = DateTime.Now,
                RecordMap = map,
            };
            await InsertHistorySummary(summary);

            // The race's one session links back to the summary through summary.Id as it stands
            // after InsertHistorySummary.
            await ModifyRace(new RaceSummary
            {
                RaceName = "Mock",
                RaceType = (int)RaceType.个人分析,
                Sessions =
                [
                    new Session
                    {
                        DateFormat = summary.StartDateFormat,
                        UseMap = map,
                        Durationsecond = summary.DurationSecond,
                        HistoryList = [new UseHistoryList { IdFromSummary = summary.Id }]
                    }
                ]
            });
        }

        /// <summary>
        /// The id is passed on its own because T is unconstrained and its Id cannot be read here;
        /// any id that is not 0, negative ones included, goes to UpdateAsync.
        /// </summary>
        private async Task InsertOrUpdate<T>(T record, int id, string table)
        {
            if (id == 0)
            {
                await _dbStore.InsertAsync(record, table);
            }
            else
            {
                await _dbStore.UpdateAsync(record, table);
            }
        }
    }
}
