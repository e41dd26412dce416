/*
 * Bridges an embedded web page and the app's local services. Public methods do database,
 * preference, Bluetooth, share and file-save work, and their results and errors go back to the
 * page through OnDataReceive, which maps each ReceiveDataType to a CSReceiver JavaScript function
 * and invokes it on the main thread. OnDataReceive is also subscribed to the Bluetooth store's
 * data event, so device replies and page-triggered replies pass through one switch, and
 * SetHybridWebView must be called before any case reaches the web view. Record download is a chain
 * held in fields: a device's summary list is collected behind a one-second quiet timer, and the
 * chosen summaries form a queue walked by an index. Each finished record is stored and triggers
 * the request for the next one, while a five-second timer rearmed on every package resets the
 * chain when packages stop. The all-devices mode repeats this for each stored device and gathers a
 * report that is sent when the last device is done.
 */
using AutoMapper;
using CommunityToolkit.Maui.Storage;
using HybridWebView;
using Microsoft.Maui.Controls.PlatformConfiguration;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TraceTrainerNet8.Commons;
using static TraceTrainerNet8.Commons.MetaData;
using TraceTrainerNet8.DTOs;
using TraceTrainerNet8.Exceptions;
using TraceTrainerNet8.Models;
using TraceTrainerNet8.Models.MiddleWareContainer;
using TraceTrainerNet8.Stores;
using Device = TraceTrainerNet8.Models.Device;
using DeviceTransmissionState = TraceTrainerNet8.Models.DeviceTransmissionState;
using MockModel = TraceTrainerNet8.Models.MockModel;

namespace TraceTrainerNet8.Services
{
    public class JSInvokeService
    {
        private readonly BluetoothService _bluetoothService;
        private readonly IBluetoothStore _bluetoothStore;
        private readonly DBService _dbService;
        private readonly ClipService _clipService;
        private readonly PhoneService _phoneService;
        private readonly ExportService _exportService;
        private HybridWebView.HybridWebView _hybridWebView;
        private readonly IMapper _mapper;
        /// <summary>
        /// Phone-side fix taken by SendCurrentGPSOrderByPhoneAid; it is blended into the next
        /// completed ten-sample device average and then set back to null, so it affects one result
        /// only.
        /// </summary>
        private SimpleLocation _locationFromPhone;

        /// <summary>
        /// Gate for the 设备记录摘要 case: summaries that arrive while this is false are ignored.
        /// SendCurrentHistoryListOrder opens it, and it closes when the quiet timer fires or the
        /// list request fails.
        /// </summary>
        private bool _isReceivingSummary;
        /// <summary>
        /// True from the moment a record request is sent until the queue runs out; the finally
        /// block of SendSingleCurrentHistoryOrder reads it to decide whether the whole download has
        /// finished.
        /// </summary>
        private bool _isReceivingTTResult;
        /// <summary>
        /// All-devices mode flag, set in InitSendAllHistoryConfig and cleared in
        /// FinishAutoGetAllHistoryFromDevice. While it is set, per-step messages are held back,
        /// progress headers get a device prefix, and collected summaries go into the download queue
        /// instead of to the page.
        /// </summary>
        private bool _isReceiveAllSummary;
        /// <summary>
        /// Compression choice for the first record of each device in an all-devices run; later
        /// records use the flag hard-coded in the package cases.
        /// </summary>
        private bool _isAutoReciveAllHistoryUseCompress;
        /// <summary>
        /// Milliseconds of package silence allowed during a record download before BluetoothTimeOut
        /// runs; the one-shot timer is pushed back by this much on every package.
        /// </summary>
        private const int BLUETOOTH_TIMEOUT_DELAY = 5000;
        /// <summary>
        /// Position in _waitForGetTTResultList of the record being downloaded. It advances after
        /// each stored record and returns to 0 when the queue is exhausted or on timeout, so a new
        /// queue expects it to start at 0.
        /// </summary>
        private int _waitForGetTTResultIndex;
        /// <summary>
        /// Count of devices already asked for their summary list in the current all-devices run.
        /// SendCurrentHistoryListOrder increments it before sending, so during the first device it
        /// reads 1 and headers show "(1/N)". While it is below the device count, more devices
        /// remain.
        /// </summary>
        private int _waitForGetHistoryDeviceIndex;
        /// <summary>
        /// Coordinate samples collected from the device; they are averaged and cleared once ten are
        /// held.
        /// </summary>
        private List<SimpleLocation> _currentLocation = new();
        /// <summary>
        /// Summaries gathered during the quiet-timer window; they are filtered, sorted and then
        /// handed to the page or to the download queue.
        /// </summary>
        private List<HistorySummary> _currentDeviceSummary = new();
        /// <summary>
        /// Packages of the record now being downloaded. It is replaced by a new instance after the
        /// record is stored or on timeout, so a partial record is never merged into the next one.
        /// </summary>
        private TTResult _currentResult = new();
        /// <summary>
        /// Report of the current all-devices run: per-device failure states and the count of stored
        /// records. It is sent whole as the global message at the end.
        /// </summary>
        private AutoReciveAllHistoryMessage<DeviceTransmissionState> _autoReciveAllHistoryMessage = new();
        /// <summary>
        /// Devices visited by an all-devices run, in the order the database returns them.
        /// </summary>
        private List<Device> _waitForGetHistoryDeviceList = new();
        private ConcurrentQueue<CancellationTokenSource> _isReceivingTTResultTimeOutTokenList = new();
        /// <summary>
        /// Queue of summaries to download. Manual requests replace it with the caller's list
        /// object; auto mode appends the filtered summaries of each device.
        /// </summary>
        private List<HistorySummary> _waitForGetTTResultList = new();
        /// <summary>
        /// Quiet timer for summary collection; it is rebuilt on every arriving summary.
        /// </summary>
        private System.Timers.Timer _timer;
        /// <summary>
        /// Package-silence watchdog. It is created lazily, disposed when a record completes, and
        /// rebuilt by the next package.
        /// </summary>
        private System.Threading.Timer _bluetoothTimeOutTimer;

        /// <summary>
        /// Receives its collaborators by injection; the web view is not among them and arrives
        /// later through SetHybridWebView.
        /// </summary>
        public JSInvokeService(DBService dBService, BluetoothService bluetoothService, ClipService clipService, PhoneService phoneService, ExportService exportService, IMapper mapper)
        {
            _dbService = dBService;
            _clipService = clipService;
            _phoneService = phoneService;
            _bluetoothService = bluetoothService;
            _bluetoothStore = bluetoothService.BluetoothStore;
            // Device data pushed by the store enters through the same switch as page replies, so
            // one ReceiveDataType case serves both sources.
            _bluetoothStore.OnDataReceive += OnDataReceive;
            _exportService = exportService;
            _mapper = mapper;
        }

        [Obsolete]
        private  async Task<bool> AddTTResultTimeCount(CancellationToken cancellationToken)
        {
            bool isTimeOut = false;
            try
            {
                for (int i = 0; i < 5; ++i)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await Task.Delay(1000);
                    if (i >= 4)
                    {
                        isTimeOut = true;
                        return true;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                isTimeOut = false;
                return false;
            }
            return isTimeOut;
        }

        /// <summary>
        /// Runs on a thread-pool thread when no package has arrived for five seconds. It
        /// disconnects every device, drops the partial record instead of storing it, empties the
        /// queue and rewinds the index, and then tells the page about the timeout.
        /// </summary>
        private async Task BluetoothTimeOut()
        {
            await _bluetoothService.DisconnectAllDevices();
            _currentResult = new();
            _isReceivingTTResult = false;
            _waitForGetTTResultList.Clear();
            _waitForGetTTResultIndex = 0;
            await OnDataReceive(ReceiveDataType.全局消息,
                new SimpleMessage(OperationCode.传输超时可能是蓝牙信号不好或干扰));
        }

        /// <summary>
        /// The timer built with only a callback starts disarmed. Change with a due time of 5000 and
        /// an infinite period fires it once, and each later call moves the deadline. For example,
        /// packages at 0 s, 1 s and 2 s make it fire at 7 s if nothing follows.
        /// </summary>
        private void ResetBluetoothTimer()
        {
            if (_bluetoothTimeOutTimer == null)
            {
                _bluetoothTimeOutTimer = new Timer(async state =>
               {
                   await BluetoothTimeOut();
               });
            }
            _bluetoothTimeOutTimer.Change(BLUETOOTH_TIMEOUT_DELAY, Timeout.Infinite);
        }

        /// <summary>
        /// Called when a record completes. Between that point and the first package of the next
        /// record, no watchdog runs, because ResetBluetoothTimer is only reached from the package
        /// cases.
        /// </summary>
        private void DisposeBluetoothTimer()
        {
            if (_bluetoothTimeOutTimer != null)
            {
                _bluetoothTimeOutTimer.Dispose();
                _bluetoothTimeOutTimer = null;
            }
        }

        /// <summary>
        /// Central dispatcher. Most cases forward datas to a CSReceiver function on the main
        /// thread; the coordinate, summary and package cases also change transfer state. A type
        /// with no matching case falls through and sends nothing. Because datas is a params array,
        /// a caller passing an object[] makes that array the argument list, while a caller passing
        /// a single List sends it as one argument.
        /// </summary>
        private async Task OnDataReceive(ReceiveDataType dataType, params object[] datas)
        {
            switch (dataType)
            {
                case ReceiveDataType.初始化:
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        // Init passes a five-element object[], which binds directly to datas, so
                        // OnInit receives five separate arguments.
                        await _hybridWebView.InvokeJsMethodAsync("CSReceiver.OnInit", datas);
                    });
                    break;

                case ReceiveDataType.权限检查:
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        // Wrapping datas[0] in a new array sends only the first value, so extra
                        // values are not forwarded.
                        await _hybridWebView.InvokeJsMethodAsync("CSReceiver.OnBluetoothPermissionCheck", [ datas[0] ]);
                    });
                    break;

                case ReceiveDataType.蓝牙开关:
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await _hybridWebView.InvokeJsMethodAsync("CSReceiver.IsBlueToothEnable", [ datas[0] ]);
                    });
                    break;

                case ReceiveDataType.扫描列表:
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await _hybridWebView.InvokeJsMethodAsync("CSReceiver.OnDiscoverDevices", datas);
                    });
                    break;

                case ReceiveDataType.电量:
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await _hybridWebView.InvokeJsMethodAsync("CSReceiver.OnPowerInfoUpdate", datas);
                    });
                    break;

                case ReceiveDataType.场地信息:
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await _hybridWebView.InvokeJsMethodAsync("CSReceiver.OnMapInfoUpdate", datas);
                    });
                    break;

                case ReceiveDataType.成员列表:
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await _hybridWebView.InvokeJsMethodAsync("CSReceiver.OnMemberListUpdate", datas);
                    });
                    break;

                case ReceiveDataType.UUID连接成功:
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await _hybridWebView.InvokeJsMethodAsync("CSReceiver.OnConnectSuccess", [ datas[0] ]);
                    });
                    break;

                case ReceiveDataType.硬件列表:
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await _hybridWebView.InvokeJsMethodAsync("CSReceiver.OnDeviceUpdate", datas);
                    });
                    break;

                case ReceiveDataType.当前坐标:
                    // Each sample must be a SimpleLocation; any other object makes this cast
                    // throw.
                    var coordinateObj = (SimpleLocation)datas[0];
                    _currentLocation.Add(coordinateObj);
                    int currentCountOfGetLocation = _currentLocation.Count;
                    // Below ten samples only a progress text goes out. For example, the fifth
                    // sample gives 5 / 10 * 100 = 50 and the text "50%". The tenth sample sends no
                    // progress text and goes straight to averaging.
                    if (currentCountOfGetLocation < 10)
                    {
                        await OnDataReceive(ReceiveDataType.进度提示, (((double)currentCountOfGetLocation) / 10 * 100).ToString() + "%");
                    }
                    else if (currentCountOfGetLocation >= 10)
                    {
                        var location = new SimpleLocation();
                        // Plain arithmetic means of the ten samples, latitude and longitude each
                        // on their own.
                        location.Latitude = _currentLocation.Average(x => x.Latitude);
                        location.Longitude = _currentLocation.Average(x => x.Longitude);
                        // A pending phone fix gets the same weight as the whole ten-sample device
                        // average. For example, a device average of 30.0 and a phone latitude of
                        // 30.2 give 30.1.
                        if (_locationFromPhone != null)
                        {
                            location.Latitude = (location.Latitude + _locationFromPhone.Latitude) / 2;
                            location.Longitude = (location.Longitude + _locationFromPhone.Longitude) / 2;
                            _locationFromPhone = null;
                        }
                        await MainThread.InvokeOnMainThreadAsync(async () =>
                              {
                                  await _hybridWebView.InvokeJsMethodAsync("CSReceiver.OnCurrentLocationUpdate", location);
                              });
                        // Emptied after sending, so the eleventh sample starts a fresh batch of
                        // ten.
                        _currentLocation.Clear();
                    }
                    break;

                case ReceiveDataType.DB记录摘要:
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await _hybridWebView.InvokeJsMethodAsync("CSReceiver.OnSummaryUpdate", datas);
                    });
                    break;

                case ReceiveDataType.场地匹配结果:
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await _hybridWebView.InvokeJsMethodAsync("CSReceiver.MapMapResult", datas[0]);
                    });
                    break;

                case ReceiveDataType.详细记录:
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await _hybridWebView.InvokeJsMethodAsync("CSReceiver.OnTTResultReceive", datas);
                    });
                    break;

                case ReceiveDataType.设备记录摘要:
                    // Summaries of one device arrive one by one, and the batch counts as complete
                    // once a full second passes with no new one. For example, arrivals at 0, 0.3
                    // and 0.6 s make the timer fire at 1.6 s.
                    if (_isReceivingSummary)
                    {
                        //添加并且等待全部添加完毕
                        _currentDeviceSummary.Add((HistorySummary)datas[0]);

                        // The previous timer is stopped and disposed so only the timer of the
                        // latest arrival can fire.
                        if (_timer != null)
                        {
                            _timer.Stop();
                            _timer.Dispose();
                        }
                        // AutoReset false makes Elapsed fire once; the handler runs on a
                        // thread-pool thread, not the main thread.
                        _timer = new System.Timers.Timer(1000);
                        _timer.AutoReset = false;
                        _timer.Elapsed += async (sender, e) =>
                        {
                            // Only summaries whose FileState is 已完成 go on to later steps. All others
                            // are dropped before the duplicate check.
                            _currentDeviceSummary.RemoveAll(x => x.FileState != (int)FileState.已完成);
                            // A summary counts as already stored when the database holds an entry
                            // with both the same IdFromDevice and the same UUID; a match on only
                            // one of the two does not count.
                            var allSummary = await _dbService.ReadTTResultSummaryList();
                            for (int i = 0; i < _currentDeviceSummary.Count; ++i)
                            {
                                if (allSummary.Exists(x =>
                                x.IdFromDevice == _currentDeviceSummary[i].IdFromDevice
                                && x.UUID == _currentDeviceSummary[i].UUID))
                                {
                                    _currentDeviceSummary[i].IsAlreadySync = true;
                                }
                            }
                            _isReceivingSummary = false;
                            //移除已经添加的记录，移除时长不超过3的，然后移除gps少于5的
                            _currentDeviceSummary.RemoveAll(x => x.IsAlreadySync || x.DurationSecond <= 3 || x.GPSInfoCount < 5);

                            // Ascending IdFromDevice sets the order in which auto mode downloads
                            // the records.
                            _currentDeviceSummary = _currentDeviceSummary.OrderBy(x => x.IdFromDevice).ToList();
                            // Manual mode lets the page choose from the list. Auto mode queues
                            // everything and starts downloading; if filtering left nothing,
                            // SendSingleCurrentHistoryOrder finds the queue empty and moves on to
                            // the next device.
                            if (!_isReceiveAllSummary)
                            {
                                await MainThread.InvokeOnMainThreadAsync(async () =>
                                {
                                    // The list is wrapped so the page receives it as a single
                                    // argument.
                                    await _hybridWebView.InvokeJsMethodAsync("CSReceiver.OnSummaryListFromDeviceReceive", [_currentDeviceSummary]);
                                });
                            }
                            else
                            {
                                _waitForGetTTResultList.AddRange(_currentDeviceSummary);
                                await SendSingleCurrentHistoryOrder(_isAutoReciveAllHistoryUseCompress);
                            }
                            // AddRange already copied the elements into the queue, so clearing
                            // here leaves the queue intact.
                            _currentDeviceSummary.Clear();
                        };
                        _timer.Start();
                    }
                    break;

                // datas[0] is the zero-based package index and datas[1] is the package itself.
                case ReceiveDataType.历史数据包:
                    // Every package pushes the five-second deadline back, keeping a live transfer
                    // from timing out.
                    ResetBluetoothTimer();
                    _currentResult.AddHistoryPackage((HistoryPackage)datas[1]);
                    //通知客户端接收进度
                    int currentHistoryCount = (int)datas[0];
                    // Progress counts packages against the summary's PackageCount and truncates.
                    // For example, index 2 of 8 gives 3 / 8 * 100 = 37.5, which becomes 37; index
                    // 7 gives 100 and completes the record. The queue must have an entry at the
                    // current index when a package arrives.
                    int progress = (int)((currentHistoryCount + 1) / (double)_waitForGetTTResultList[_waitForGetTTResultIndex].PackageCount * 100);
                    string header = (_waitForGetTTResultIndex + 1) + "";
                    if (_isReceiveAllSummary)
                    {
                        // The prefix reads as devices requested over total devices, e.g.
                        // "(2/3)4:37%" for the fourth record of the second of three devices.
                        header = $"({_waitForGetHistoryDeviceIndex}/{_waitForGetHistoryDeviceList.Count}){header}";
                    }
                    await OnDataReceive(ReceiveDataType.进度提示, header + ":" + progress.ToString() + "%");
                    //如果传输完成
                    if (progress >= 100)
                    {
                        DisposeBluetoothTimer();
                        //存储DB
                        var currentHistory = _waitForGetTTResultList[_waitForGetTTResultIndex];
                        //同步设备名
                        var locDevice = await _dbService.ReadBluetoothDeviceByUUID(currentHistory.UUID);
                        if (locDevice != null)
                        {
                            // SyncDate, Name and OwnerName are filled only when a local device
                            // record exists for the UUID.
                            currentHistory.SyncDate = DateTime.Now;
                            currentHistory.Name = locDevice.Name;
                            currentHistory.OwnerName = locDevice.OwnerName;
                        }
                        // The record is inserted first because the summary stores the new record
                        // id in IdFromTTResult before being inserted itself.
                        int newId = await _dbService.InsertTTResult(_currentResult);
                        currentHistory.IdFromTTResult = newId;
                        await _dbService.InsertHistorySummary(currentHistory);
                        _currentResult = new();
                        _waitForGetTTResultIndex++;
                        if (_isReceiveAllSummary)
                        {
                            _autoReciveAllHistoryMessage.SuccessCount++;
                        }
                        // Requests the next queued record in uncompressed form, matching this
                        // case; at the end of the queue the same call finishes the run.
                        await SendSingleCurrentHistoryOrder(false);
                    }
                    break;

                // Compressed transfer: packages carry no index, so progress is measured by GPS
                // points received.
                case ReceiveDataType.增量历史数据包:
                    ResetBluetoothTimer();
                    _currentResult.AddHistoryPackage((HistoryPackage)datas[0]);
                    //通知客户端接收进度
                    int currentGpsCount = _currentResult.GetGPSInfoCount();
                    // For example, 50 points received against a summary GPSInfoCount of 200 gives
                    // 25%. The record completes once the received count reaches the summary's
                    // count.
                    int compressedProgress = (int)((double)currentGpsCount / _waitForGetTTResultList[_waitForGetTTResultIndex].GPSInfoCount * 100);
                    string compressedHeader = (_waitForGetTTResultIndex + 1) + "";
                    if (_isReceiveAllSummary)
                    {
                        compressedHeader = $"({_waitForGetHistoryDeviceIndex}/{_waitForGetHistoryDeviceList.Count}){compressedHeader}";
                    }
                    await OnDataReceive(ReceiveDataType.进度提示, compressedHeader + ":" + compressedProgress.ToString() + "%");
                    //如果传输完成
                    if (compressedProgress >= 100)
                    {
                        DisposeBluetoothTimer();
                        //存储DB
                        var currentHistory = _waitForGetTTResultList[_waitForGetTTResultIndex];
                        //同步设备名
                        var locDevice = await _dbService.ReadBluetoothDeviceByUUID(currentHistory.UUID);
                        if (locDevice != null)
                        {
                            currentHistory.SyncDate = DateTime.Now;
                            currentHistory.Name = locDevice.Name;
                            currentHistory.OwnerName = locDevice.OwnerName;
                        }
                        // Applied with the summary's start second before storing, and only on this
                        // compressed path.
                        _currentResult.FixIncrementTime(currentHistory.StartSecondFromDay);
                        int newId = await _dbService.InsertTTResult(_currentResult);
                        currentHistory.IdFromTTResult = newId;
                        await _dbService.InsertHistorySummary(currentHistory);
                        _currentResult = new();
                        _waitForGetTTResultIndex++;
                        if (_isReceiveAllSummary)
                        {
                            _autoReciveAllHistoryMessage.SuccessCount++;
                        }
                        // Continues the queue in compressed form, matching this case.
                        await SendSingleCurrentHistoryOrder(true);
                    }
                    break;

                case ReceiveDataType.历史传输完成:
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        // Sends no arguments; SendSingleCurrentHistoryOrder raises this case after
                        // a manual download ends.
                        await _hybridWebView.InvokeJsMethodAsync("CSReceiver.OnHistorySyncSuccess", []);
                    });
                    break;

                case ReceiveDataType.进度提示:
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await _hybridWebView.InvokeJsMethodAsync("CSReceiver.OnProgressUpdate", [ datas[0]]);
                    });
                    break;

                // Sent by ModifyMap when a map fails the size check; the map is not stored.
                case ReceiveDataType.记录场地太小:
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await _hybridWebView.InvokeJsMethodAsync("CSReceiver.OnMapInfoIsSmall", []);
                    });
                    break;

                case ReceiveDataType.记录场地太大:
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await _hybridWebView.InvokeJsMethodAsync("CSReceiver.OnMapInfoIsBig", []);
                    });
                    break;

                case ReceiveDataType.系统配置:
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await _hybridWebView.InvokeJsMethodAsync("CSReceiver.OnSystemConfig", datas);
                    });
                    break;

                case ReceiveDataType.全局消息:
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await _hybridWebView.InvokeJsMethodAsync("CSReceiver.OnMessageReceive", datas);
                    });
                    break;

                case ReceiveDataType.战术分析记录:
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await _hybridWebView.InvokeJsMethodAsync("CSReceiver.OnRaceListUpdate", datas);
                    });
                    break;

                case ReceiveDataType.详细战术分析记录:
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await _hybridWebView.InvokeJsMethodAsync("CSReceiver.OnRaceDetailReceive", datas);
                    });
                    break;
            }
        }

        /// <summary>
        /// Must be set before any OnDataReceive case runs. Replacing it later redirects every
        /// following call to the new view.
        /// </summary>
        public void SetHybridWebView(HybridWebView.HybridWebView hybridWebView)
        {
            _hybridWebView = hybridWebView;
        }

        /// <summary>
        /// Loads members, devices, maps, summaries and races in that order and sends them in one
        /// OnInit call. If any read fails, no partial data is sent; the page gets one message
        /// carrying the exception text.
        /// </summary>
        public async Task Init()
        {
            try
            {
                var memberList = await _dbService.ReadMemberList();
                var deviceList = await _dbService.ReadBluetoothDeviceList();
                var mapList = await _dbService.ReadMapList();
                var summaryList = await _dbService.ReadTTResultSummaryList();
                var raceList = await _dbService.ReadRaceList();
                await OnDataReceive(ReceiveDataType.初始化, new object[] { memberList, deviceList, mapList, summaryList, raceList });
            }
            catch (Exception ex)
            {
                await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(OperationCode.读取记录失败可能是设备内存不足或权限不足, ex.Message));
            }
        }

        /// <summary>
        /// Reads each setting with its default (theme 白, language 跟随系统, speed unit 公里每小时, sprint
        /// rule 14, sprint time 2, acceleration 0.3). The three enum values pass through
        /// EnumValidator before the combined config is sent to OnSystemConfig.
        /// </summary>
        public async Task InitConfig()
        {
            var theme_type = Preferences.Get(GlobalData.PREFERENCES_THEME_TYPE, (int)StyleType.白);
            var language_type = Preferences.Get(GlobalData.PREFERENCES_LANGUAGE_TYPE, (int)LanguageType.跟随系统);
            var speed_unit = Preferences.Get(GlobalData.PREFERENCES_SPEED_UNIT, (int)SpeedUnit.公里每小时);
            var speed_rule = Preferences.Get(GlobalData.PREFERENCES_SPEED_RULE, 14d);
            var speed_time = Preferences.Get(GlobalData.PREFERENCES_SPEED_TIME, 2);
            var speed_acceleration = Preferences.Get(GlobalData.PREFERENCES_ACCELERATION, 0.3);
            theme_type = EnumValidator.GetValidEnumValue<StyleType>(theme_type);
            language_type = EnumValidator.GetValidEnumValue<LanguageType>(language_type);
            speed_unit = EnumValidator.GetValidEnumValue<SpeedUnit>(speed_unit);
            SystemConfig systemConfig = new SystemConfig
            {
                Language = language_type,
                Style = theme_type,
                SpeedUnitType = speed_unit,
                SprintRule = speed_rule,
                SprintTime = speed_time,
                Acceleration = speed_acceleration,
            };
            await OnDataReceive(ReceiveDataType.系统配置, systemConfig);
        }

        /// <summary>
        /// Stores sprint rule, speed unit, sprint time and acceleration, but not language or theme,
        /// which have their own setters. After a successful store, InitConfig re-reads the values
        /// so the page receives them as stored, and the result message follows in either case.
        /// </summary>
        public async Task ModifySystemConfig(SystemConfig incomeConfig)
        {
            var code = OperationCode.成功;
            string exMsg = null;
            try
            {
                Preferences.Set(GlobalData.PREFERENCES_SPEED_RULE, incomeConfig.SprintRule);
                Preferences.Set(GlobalData.PREFERENCES_SPEED_UNIT, incomeConfig.SpeedUnitType);
                Preferences.Set(GlobalData.PREFERENCES_SPEED_TIME, incomeConfig.SprintTime);
                Preferences.Set(GlobalData.PREFERENCES_ACCELERATION, incomeConfig.Acceleration);
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
                code = OperationCode.修改程序配置出错可能是没有存储权限;
            }
            finally
            {
                if (code == OperationCode.成功)
                {
                    await InitConfig();
                }
                await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code, exMsg));
            }
        }
        /// <summary>
        /// Same pattern as ModifySystemConfig for the speed unit alone: the config is resent on
        /// success and the message is sent in every case.
        /// </summary>
        public async Task SetSpeedUnit(int speedUnit)
        {
            var code = OperationCode.成功;
            string exMsg = null;
            try
            {
                Preferences.Set(GlobalData.PREFERENCES_SPEED_UNIT, speedUnit);
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
                code = OperationCode.修改程序配置出错可能是没有存储权限;
            }
            finally
            {
                if (code == OperationCode.成功)
                {
                    await InitConfig();
                }
                await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code, exMsg));
            }
        }

        /// <summary>
        /// Unlike SetSpeedUnit, no config is resent after storing; the page only receives the
        /// result message.
        /// </summary>
        public async Task SetLanguage(int typeIndex)
        {
            var code = OperationCode.成功;
            string exMsg = null;
            try
            {
                Preferences.Set(GlobalData.PREFERENCES_LANGUAGE_TYPE, typeIndex);
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
                code = OperationCode.修改程序配置出错可能是没有存储权限;
            }
            finally
            {
                await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code, exMsg));
            }
        }

        /// <summary>
        /// Like SetLanguage, only the result message is sent back.
        /// </summary>
        public async Task SetTheme(int typeIndex)
        {
            var code = OperationCode.成功;
            string exMsg = null;
            try
            {
                Preferences.Set(GlobalData.PREFERENCES_THEME_TYPE, typeIndex);
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
                code = OperationCode.修改程序配置出错可能是没有存储权限;
            }
            finally
            {
                await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code, exMsg));
            }
        }

        /// <summary>
        /// Takes a map from the clipboard and gives it a name that does not clash with stored names
        /// before inserting it. An OperationCodeException keeps its own code with no text, and any
        /// other failure is reported as 剪贴板中没有正确的地图信息. Success sends the refreshed map list with no
        /// message.
        /// </summary>
        public async Task AddMapByClip()
        {
            var code = OperationCode.成功;
            string exMsg = null;
            try
            {
                var mapInfo = await _clipService.GetMapInfoByClip();
                var mapNameList = (await _dbService.ReadMapList()).Select(x => x.MapName).ToList();
                mapInfo.MapName = CommonUtil.NameConflict(mapNameList, mapInfo.MapName);
                await _dbService.AddNewMapInfo(mapInfo);
            }
            catch (OperationCodeException ex)
            {
                code = ex.OperationCode;
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
                code = OperationCode.剪贴板中没有正确的地图信息;
            }
            finally
            {
                if (code != OperationCode.成功)
                {
                    await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code, exMsg));
                }
                else
                {
                    var mapList = await _dbService.ReadMapList();
                    await OnDataReceive(ReceiveDataType.场地信息, mapList);
                }
            }
        }

        /// <summary>
        /// The map is serialized with Id set to 0, encrypted with AESHexUtil, prefixed with
        /// HEADER_MAPINFO and handed to the share sheet. An unknown id shares nothing and sends
        /// nothing, because only failures produce a message.
        /// </summary>
        public async Task ShareMapInfoById(int id)
        {
            var code = OperationCode.成功;
            string exMsg = null;
            try
            {
                var mapInfo = await _dbService.ReadMapInfoById(id);
                if (mapInfo != null)
                {
                    mapInfo.Id = 0;
                    var text = AESHexUtil.Encrypt(JsonSerializer.Serialize(mapInfo));
                    await Share.Default.RequestAsync(new ShareTextRequest
                    {
                        Text = GlobalData.HEADER_MAPINFO + text,
                        Title = "MapInfo"
                    });
                }
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
                code = OperationCode.分享失败可能是权限不足;
            }
            finally
            {
                if (code != OperationCode.成功)
                {
                    await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code, exMsg));
                }
            }
        }

        /// <summary>
        /// On success the refreshed member list is sent before the message; on failure only the
        /// message is sent.
        /// </summary>
        public async Task ModifyMember(Member member)
        {
            var code = OperationCode.成功;
            string exMsg = null;
            try
            {
                await _dbService.ModifyMember(member);
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
                code = OperationCode.修改失败可能是系统内存不足或权限不足;
            }
            finally
            {
                if (code == OperationCode.成功)
                {
                    var memberList = await _dbService.ReadMemberList();
                    await OnDataReceive(ReceiveDataType.成员列表, memberList);
                }
                await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code, exMsg));
            }
        }

        /// <summary>
        /// Unlike ModifyMember, success sends only the refreshed list, with no message.
        /// </summary>
        public async Task DeleteMember(int memberId)
        {
            var code = OperationCode.成功;
            string exMsg = null;
            try
            {
                await _dbService.DeleteMember(memberId);
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
                code = OperationCode.修改失败可能是系统内存不足或权限不足;
            }
            finally
            {
                if (code == OperationCode.成功)
                {
                    var memberList = await _dbService.ReadMemberList();
                    await OnDataReceive(ReceiveDataType.成员列表, memberList);
                }
                else
                {
                    await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code, exMsg));
                }
            }
        }

        /// <summary>
        /// Only failures reach the page here; an OperationCodeException keeps its own code.
        /// </summary>
        public async Task ScanBluetoothDevice()
        {
            var code = OperationCode.成功;
            string exMsg = null;
            try
            {
                await _bluetoothService.ScanBluetoothDevice();
            }
            catch (OperationCodeException ex)
            {
                code = ex.OperationCode;
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
                code = OperationCode.蓝牙扫描意外终止;
            }
            finally
            {
                if (code != OperationCode.成功)
                {
                    await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code, exMsg));
                }
            }
        }

        /// <summary>
        /// Success sends the uuid to OnConnectSuccess, and failure sends a message with the thrown
        /// or fallback code.
        /// </summary>
        public async Task ConnectBluetoothDeviceByUUID(string uuid)
        {
            var code = OperationCode.成功;
            string exMsg = null;
            try
            {
                await _bluetoothService.ConnectBluetoothDevice(uuid);
            }
            catch (OperationCodeException ex)
            {
                code = ex.OperationCode;
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
                code = OperationCode.蓝牙连接意外终止;
            }
            finally
            {
                if (code != OperationCode.成功)
                {
                    await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code, exMsg));
                }
                else
                {
                    await OnDataReceive(ReceiveDataType.UUID连接成功, uuid);
                }
            }
        }

        /// <summary>
        /// On success the refreshed device list goes out before the result message.
        /// </summary>
        public async Task ModifyDeviceInfo(Device device)
        {
            var code = OperationCode.成功;
            string exMsg = null;
            try
            {
                await _dbService.ModifyDeviceInfo(device);
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
                code = OperationCode.修改失败可能是系统内存不足或权限不足;
            }
            finally
            {
                if (code == OperationCode.成功)
                {
                    var deviceList = await _dbService.ReadBluetoothDeviceList();
                    await OnDataReceive(ReceiveDataType.硬件列表, deviceList);
                }
                await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code, exMsg));
            }
        }

        /// <summary>
        /// Success sends the refreshed device list only; failure sends only the message.
        /// </summary>
        public async Task DeleteBluetoothDevice(int id)
        {
            var code = OperationCode.成功;
            string exMsg = null;
            try
            {
                await _dbService.DeleteBluetoothDevice(id);
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
                code = OperationCode.修改失败可能是系统内存不足或权限不足;
            }
            finally
            {
                if (code == OperationCode.成功)
                {
                    var deviceList = await _dbService.ReadBluetoothDeviceList();
                    await OnDataReceive(ReceiveDataType.硬件列表, deviceList);
                }
                else
                {
                    await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code, exMsg));
                }
            }
        }

        /// <summary>
        /// The result message is sent whether the order succeeded or not, with 成功 on success.
        /// </summary>
        public async Task SendDevicePowerOrder(string uuid)
        {
            var code = OperationCode.成功;
            string exMsg = null;
            try
            {
                await _bluetoothService.SendDevicePowerOrder(uuid);
            }
            catch (OperationCodeException ex)
            {
                code = ex.OperationCode;
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
                code = OperationCode.未知错误;
            }
            finally
            {
                await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code, exMsg));
            }
        }

        /// <summary>
        /// The code starts as 获取单点坐标 instead of 成功, so a successful send reports that code.
        /// Coordinates that do arrive enter through the 当前坐标 case and need ten samples before the
        /// page gets a position.
        /// </summary>
        public async Task SendCurrentGPSOrder(string uuid)
        {
            var code = OperationCode.获取单点坐标;
            string exMsg = null;
            try
            {
                await _bluetoothService.SendCurrentGPSOrder(uuid);
            }
            catch (OperationCodeException ex)
            {
                code = ex.OperationCode;
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
                code = OperationCode.坐标点获取失败请排查设备连接问题;
            }
            finally
            {
                await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code, exMsg));
            }
        }

        /// <summary>
        /// The phone fix is taken before the device order, so a failing phone read skips the order.
        /// A stored fix waits in _locationFromPhone until the next ten-sample average uses it.
        /// </summary>
        public async Task SendCurrentGPSOrderByPhoneAid(string uuid)
        {
            var code = OperationCode.成功;
            string exMsg = null;
            try
            {
                _locationFromPhone = await _phoneService.GetCurrentGPS();
                await _bluetoothService.SendCurrentGPSOrder(uuid);
            }
            catch (OperationCodeException ex)
            {
                code = ex.OperationCode;
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
                code = OperationCode.未知错误;
            }
            finally
            {
                await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code, exMsg));
            }
        }

        /// <summary>
        /// The map is stored only when it is neither too small nor too big. Small is tested first,
        /// so a map flagged both ways reports only 记录场地太小.
        /// </summary>
        public async Task ModifyMap(MapInfo mapInfo)
        {
            bool isSmall = MapUtil.IsMapSmall(mapInfo);
            bool isBig = MapUtil.IsMapBig(mapInfo);
            if (!isSmall && !isBig)
            {
                await AddMapInsure(mapInfo);
                return;
            }
            if (isSmall)
            {
                await OnDataReceive(ReceiveDataType.记录场地太小);
            }
            else if (isBig)
            {
                await OnDataReceive(ReceiveDataType.记录场地太大);
            }
        }

        /// <summary>
        /// Success sends the refreshed map list and then the message; failure sends only the
        /// message.
        /// </summary>
        public async Task EditMapName(MapInfo mapInfo)
        {
            var code = OperationCode.成功;
            string exMsg = null;
            try
            {
                await _dbService.EditMapName(mapInfo);
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
                code = OperationCode.修改失败可能是系统内存不足或权限不足;
            }
            finally
            {
                if (code == OperationCode.成功)
                {
                    var mapList = await _dbService.ReadMapList();
                    await OnDataReceive(ReceiveDataType.场地信息, mapList);
                }
                await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code, exMsg));
            }
        }

        /// <summary>
        /// Stores the map without the size check that ModifyMap applies. Success sends only the map
        /// list, failure only the message.
        /// </summary>
        public async Task AddMapInsure(MapInfo mapInfo)
        {
            var code = OperationCode.成功;
            string exMsg = null;
            try
            {
                await _dbService.ModifyMap(mapInfo);
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
                code = OperationCode.修改失败可能是系统内存不足或权限不足;
            }
            finally
            {
                if (code == OperationCode.成功)
                {
                    var mapList = await _dbService.ReadMapList();
                    await OnDataReceive(ReceiveDataType.场地信息, mapList);
                }
                else
                {
                    await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code, exMsg));
                }
            }
        }

        /// <summary>
        /// Same reply pattern as AddMapInsure: list on success, message on failure.
        /// </summary>
        public async Task DeleteMap(int id)
        {
            var code = OperationCode.成功;
            string exMsg = null;
            try
            {
                await _dbService.DeleteMap(id);
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
                code = OperationCode.修改失败可能是系统内存不足或权限不足;
            }
            finally
            {
                if (code == OperationCode.成功)
                {
                    var mapList = await _dbService.ReadMapList();
                    await OnDataReceive(ReceiveDataType.场地信息, mapList);
                }
                else
                {
                    await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code, exMsg));
                }
            }
        }

        /// <summary>
        /// isMap starts true but is overwritten by the database result. On a match the refreshed
        /// summary list goes out before MapMapResult, so the page's list is current when the result
        /// arrives. A failure sends only the message and no match result.
        /// </summary>
        public async Task MapMapToHistory(HistorySummary summary)
        {
            var code = OperationCode.成功;
            string exMsg = null;
            bool isMap = true;
            try
            {
                isMap = await _dbService.MapMapToHistory(summary);
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
                code = OperationCode.修改失败可能是系统内存不足或权限不足;
            }
            finally
            {
                if (code != OperationCode.成功)
                {
                    await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code, exMsg));
                }
                else
                {
                    if (isMap)
                    {
                        var historySummaryList = await _dbService.ReadTTResultSummaryList();
                        await OnDataReceive(ReceiveDataType.DB记录摘要, historySummaryList);
                    }
                    await OnDataReceive(ReceiveDataType.场地匹配结果, isMap);
                }
            }
        }

        /// <summary>
        /// Success sends the refreshed summary list only; failure sends only the message.
        /// </summary>
        public async Task ModifySummary(HistorySummary summary)
        {
            var code = OperationCode.成功;
            string exMsg = null;
            try
            {
                await _dbService.ModifySummary(summary);
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
                code = OperationCode.修改失败可能是系统内存不足或权限不足;
            }
            finally
            {
                if (code == OperationCode.成功)
                {
                    var historySummaryList = await _dbService.ReadTTResultSummaryList();
                    await OnDataReceive(ReceiveDataType.DB记录摘要, historySummaryList);
                }
                else
                {
                    await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code, exMsg));
                }
            }
        }

        /// <summary>
        /// Refuses to delete a summary that any session of any race lists through IdFromSummary.
        /// That refusal is thrown inside the try, so the first catch turns it into the page's code.
        /// </summary>
        public async Task DeleteSyncHistory(HistorySummary summary)
        {
            var code = OperationCode.成功;
            string exMsg = null;
            try
            {
                var list = await _dbService.ReadRaceList();
                if(list.Exists(race => race.Sessions.Exists(x => x.HistoryList.Exists(y=>y.IdFromSummary == summary.Id))))
                {
                    throw new OperationCodeException(OperationCode.无法删除已经加入战术的记录);
                }
                await _dbService.DeleteSyncHistory(summary);
            }
            catch (OperationCodeException ex)
            {
                code = ex.OperationCode;
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
                code = OperationCode.修改失败可能是系统内存不足或权限不足;
            }
            finally
            {
                if (code == OperationCode.成功)
                {
                    var historySummaryList = await _dbService.ReadTTResultSummaryList();
                    await OnDataReceive(ReceiveDataType.DB记录摘要, historySummaryList);
                }
                else
                {
                    await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code, exMsg));
                }
            }
        }

        /// <summary>
        /// Sends the record and then a message in every case, with 成功 on success.
        /// </summary>
        public async Task ReadFixTTResultById(HistorySummary summary)
        {
            var code = OperationCode.成功;
            string exMsg = null;
            try
            {
                var ttRecord = await _dbService.ReadFixTTResultById(summary);
                await OnDataReceive(ReceiveDataType.详细记录, ttRecord);
            }
            catch (OperationCodeException ex)
            {
                code = ex.OperationCode;
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
                code = OperationCode.读取记录失败可能是设备内存不足或权限不足;
            }
            finally
            {
                await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code, exMsg));
            }
        }

        /// <summary>
        /// Reads one after another; each call catches its own failure, so one bad summary does not
        /// stop the rest. Each summary produces a record reply and a message, and an empty list
        /// sends nothing.
        /// </summary>
        public async Task ReadFixTTResults(List<HistorySummary> summaries)
        {
            foreach (var summary in summaries)
            {
                await ReadFixTTResultById(summary);
            }
        }

        /// <summary>
        /// Builds one SessionDTO from all sessions of a race and sends it whole, followed by a
        /// message in every case. Any failure in any session means no session data is sent.
        /// </summary>
        public async Task ReadFixSessionTTResultById(RaceSummary summary)
        {
            var code = OperationCode.成功;
            string exMsg = null;
            try
            {
                var sessionDTOContainer = new SessionDTOContainer();
                //根据 一个或多个HistorySummary 生成一个 SessionContainer， 然后放入容器中，方便后续操作
                foreach (var item in summary.Sessions)
                {
                    //item即是包含 多个地图+多个historySummary 的对象
                    var summaryidList = item.HistoryList.Select(x => x.IdFromSummary).Distinct().ToList();
                    // Runs once per session, so the full summary table is read again for each
                    // session.
                    var summaryList = await _dbService.ReadTTResultSummaryList();
                    // HistoryList points at summaries by their Id, and the same key is used by Find
                    // below.
                    var deepSummaryList = summaryList.Where(x => summaryidList.Contains(x.Id)).ToList().
                        Select(x => _mapper.Map<HistorySummary>(x)).ToList(); //深拷贝
                    deepSummaryList.ForEach(x => { 
                        // Each copy gets the session's map. A copy with no HistoryList entry keeps
                        // its own range.
                        x.RecordMap = item.UseMap;  //需要填充地图
                        var historyListMap = item.HistoryList.Find(b=>b.IdFromSummary == x.Id);
                        if(historyListMap != null)
                        {
                            x.SetUseRangeAndChangeOther(historyListMap.UseRange);
                        }
                    });

                    // Records are read with the adjusted copies and collected in the same order as
                    // deepSummaryList before both lists are passed to AddSession.
                    var fixResults = new List<TTResult>();
                    foreach (var deepSummary in deepSummaryList) {
                        var ttRecord = await _dbService.ReadFixTTResultById(deepSummary);
                        fixResults.Add(ttRecord);
                    }

                    //根据 一个或多个HistorySummary 生成一个 SessionContainer
                    sessionDTOContainer.AddSession(deepSummaryList, fixResults);
                }

                var sessionDTO = _mapper.Map<SessionDTO>(sessionDTOContainer);
                await OnDataReceive(ReceiveDataType.详细战术分析记录, sessionDTO);
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
                code = OperationCode.读取记录失败可能是设备内存不足或权限不足;
            }
            finally
            {
                await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code, exMsg));
            }
        }

        /// <summary>
        /// The stored record and its summary are mapped to mock models, and
        /// SetSummaryAndReCalCoordinatePackage is run before export. The export service writes them
        /// to a JSON file that is shared. The name uses a full-width colon between hour and minute,
        /// so it holds no ASCII colon.
        /// </summary>
        public async Task ShareRawHistory(HistorySummary summary)
        {
            var code = OperationCode.成功;
            string exMsg = null;
            try
            {
                var ttRecord = await _dbService.ReadFixTTResultById(summary);
                var mockTTResult = _mapper.Map<MockModel.MockTTResult>(ttRecord);
                var mockSummary = _mapper.Map<MockModel.MockSummary>(summary);
                await mockTTResult.SetSummaryAndReCalCoordinatePackage(mockSummary);
                var path = await _exportService.GetJsonSharePathAsync(mockTTResult, "TempRawHistory(" + DateTime.Now.ToString("MM-dd HH：mm") + ")");
                await Share.Default.RequestAsync(new ShareFileRequest { 
                    Title = "Share raw history",
                    File = new ShareFile(path),
                });
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
                code = OperationCode.分享失败可能是权限不足;
            }
            finally
            {
                await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code, exMsg));
            }
        }

        /// <summary>
        /// The image URLs pass through to the export service, and the file goes to the share sheet
        /// with an .xls name.
        /// </summary>
        public async Task ShareTranscript(ExcelTranscript transcript, string[] includeImgUrl)
        {
            var code = OperationCode.成功;
            string exMsg = null;
            try
            {
                var path = await _exportService.GetExcelTranscriptSharePathAsync(transcript, includeImgUrl, "transcript(" + DateTime.Now.ToString("MM-dd HH：mm") + ").xls");
                await Share.Default.RequestAsync(new ShareFileRequest
                {
                    Title = "Share transcript",
                    File = new ShareFile(path),
                });
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
                code = OperationCode.分享失败可能是权限不足;
            }
            finally
            {
                await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code, exMsg));
            }
        }

        /// <summary>
        /// Same as ShareTranscript for many transcripts, with null passed in place of image URLs.
        /// </summary>
        public async Task ShareTranscripts(List<ExcelTranscript> transcripts)
        {
            var code = OperationCode.成功;
            string exMsg = null;
            try
            {
                var path = await _exportService.GetExcelTranscriptSharePathAsync(transcripts, null, "transcripts(" + DateTime.Now.ToString("MM-dd HH：mm") + ").xls");
                await Share.Default.RequestAsync(new ShareFileRequest
                {
                    Title = "Share transcripts",
                    File = new ShareFile(path),
                });
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
                code = OperationCode.分享失败可能是权限不足;
            }
            finally
            {
                await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code, exMsg));
            }
        }

        /// <summary>
        /// Expects a data URL and decodes what follows the first comma. For
        /// "data:image/png;base64,AAAA" the part "AAAA" is decoded. A string without a comma makes
        /// the [1] index throw, which is reported as the share failure code. Two shares in the same
        /// minute write the same cache file name.
        /// </summary>
        public async Task ShareDetailResultImg(string imgDataUrl)
        {
            var code = OperationCode.成功;
            string exMsg = null;
            try
            {
                string base64Data = imgDataUrl.Split(",".ToCharArray())[1];   // "data:image/png";base64,
                var imgBytes = Convert.FromBase64String(base64Data);
                var path = Path.Combine(FileSystem.CacheDirectory, "result" + DateTime.Now.ToString("MM-dd HH：mm") + ".png");
                await File.WriteAllBytesAsync(path, imgBytes);
                await Share.Default.RequestAsync(new ShareFileRequest
                {
                    Title = "Share Result",
                    File = new ShareFile(path),
                });
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
                code = OperationCode.分享失败可能是权限不足;
            }
            finally
            {
                await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code, exMsg));
            }
        }

        public async Task DownloadDetailResultImg(string imgDataUrl)
        {
            var code = OperationCode.成功;
            string exMsg = null;
            try
            {
                // Same data URL parsing as ShareDetailResultImg.
                string base64Data = imgDataUrl.Split(",".ToCharArray())[1];   // "data:image/png";base64,
                var imgBytes = Convert.FromBase64String(base64Data);
                var path = Path.Combine(FileSystem.CacheDirectory, "result.png");
                await File.WriteAllBytesAsync(path, imgBytes);

                // The save dialog runs on the main thread and reads from a memory stream over the
                // decoded bytes.
                await MainThread.InvokeOnMainThreadAsync(async () =>
                 {
                     using var stream = new MemoryStream(imgBytes);
                     await FileSaver.Default.SaveAsync("result(" + DateTime.Now.ToString("MM-dd HH：mm") + ").png", stream);
                 });
               
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
                code = OperationCode.分享失败可能是权限不足;
            }
            finally
            {
                await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code, exMsg));
            }
        }

        /// <summary>
        /// The stream is disposed in finally on both success and failure, before the result message
        /// is sent.
        /// </summary>
        public async Task DownloadTranscript(ExcelTranscript transcript, string[] includeImgUrl)
        {
            var code = OperationCode.成功;
            string exMsg = null;
            MemoryStream stream = null;
            try
            {
                stream = await _exportService.GetExcelTranscript(transcript, includeImgUrl);
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    await FileSaver.Default.SaveAsync("transcript(" + DateTime.Now.ToString("MM-dd HH：mm") + ").xls", stream);
                });
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
                code = OperationCode.分享失败可能是权限不足;
            }
            finally
            {
                if (stream != null)
                {
                    stream.Dispose();
                }
                await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code, exMsg));
            }
        }

        /// <summary>
        /// Same as DownloadTranscript for many transcripts, without images.
        /// </summary>
        public async Task DownloadTranscripts(List<ExcelTranscript> transcripts)
        {
            var code = OperationCode.成功;
            string exMsg = null;
            MemoryStream stream = null;
            try
            {
                stream = await _exportService.GetExcelTranscript(transcripts, null);
                await MainThread.InvokeOnMainThreadAsync(async () =>
                  {
                      await FileSaver.Default.SaveAsync("transcripts("+ DateTime.Now.ToString("MM-dd HH：mm")+").xls", stream);
                  });
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
                code = OperationCode.分享失败可能是权限不足;
            }
            finally
            {
                if(stream != null)
                {
                    stream.Dispose();
                }
                await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code, exMsg));
            }
        }

        /// <summary>
        /// The gate opens before the order is sent so that summaries arriving at once are kept. In
        /// auto mode the device counter rises first, which gives the "(n/N)" prefix. An
        /// OperationCodeException in auto mode records the device as 不在线或信号差 and, after one second,
        /// either tries the next device or finishes the run. Each such step nests one call deeper.
        /// </summary>
        public async Task SendCurrentHistoryListOrder(string uuid,bool useScan)
        {
            var code = OperationCode.成功;
            string exMsg = null;
            try
            {
                _isReceivingSummary = true;
                if (_isReceiveAllSummary)
                {
                    //获取数据的时候，下标+1 通知前端自动获取第几个了
                    _waitForGetHistoryDeviceIndex++;
                }
                await _bluetoothService.SendCurrentHistoryListOrder(uuid,useScan);
            }
            catch (OperationCodeException ex)
            {
                code = ex.OperationCode;
                _isReceivingSummary = false;
                if (_isReceiveAllSummary)
                {
                    var device = _waitForGetHistoryDeviceList.Find(x => x.UUID == uuid);
                    if (device != null)
                    {
                        _autoReciveAllHistoryMessage.AddDeviceState(new
                            DeviceTransmissionState
                        {
                            TransmissionState = (int)MetaData.DeviceTransmissionState.不在线或信号差,
                            Device = device
                        });
                    }
                    if (_waitForGetHistoryDeviceIndex < _waitForGetHistoryDeviceList.Count)
                    {
                        await TimeDelayUtil.DelayFunc(1000);
                        await AutoGetAllHistoryFromOneDevice();
                    }
                    else
                    {
                        await FinishAutoGetAllHistoryFromDevice();
                    }
                }
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
                code = OperationCode.连续传输失败可能是信号干扰或设备电量过低;
                // This catch only closes the gate and sets the code; it does not change the device
                // counter or end the run.
                _isReceivingSummary = false;
            }
            finally
            {
                // Manual requests always get a message here, 成功 included. If the last device
                // failed in auto mode, FinishAutoGetAllHistoryFromDevice has already cleared the
                // flag, so the page receives the report and then this failure message.
                if (!_isReceiveAllSummary)
                {
                    await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code, exMsg));
                }
            }
        }

        /// <summary>
        /// The caller's list object becomes the queue and is cleared when the queue is done. The
        /// index is not reset here; it relies on the 0 left by the previous run's end or timeout.
        /// Only failures are reported now; completion is reported later from
        /// SendSingleCurrentHistoryOrder.
        /// </summary>
        public async Task SendCurrentHistoryOrder(List<HistorySummary> historySummaries)
        {
            var code = OperationCode.成功;
            string exMsg = null;
            try
            {
                this._waitForGetTTResultList = historySummaries;
                await SendSingleCurrentHistoryOrder(false);
            }
            catch (OperationCodeException ex)
            {
                code = ex.OperationCode;
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
                code = OperationCode.请求意外失败请检查设备状态如电量是否充足;
            }
            finally
            {
                if (code != OperationCode.成功)
                {
                    await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code, exMsg));
                }
            }
        }

        /// <summary>
        /// Same as SendCurrentHistoryOrder, but every record in the queue is requested in
        /// compressed form.
        /// </summary>
        public async Task SendCurrentHistoryCompressOrder(List<HistorySummary> historySummaries)
        {
            var code = OperationCode.成功;
            string exMsg = null;
            try
            {
                this._waitForGetTTResultList = historySummaries;
                await SendSingleCurrentHistoryOrder(true);
            }
            catch (OperationCodeException ex)
            {
                code = ex.OperationCode;
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
                code = OperationCode.请求意外失败请检查设备状态如电量是否充足;
            }
            finally
            {
                if (code != OperationCode.成功)
                {
                    await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code, exMsg));
                }
            }
        }

        /// <summary>
        /// Starts an all-devices run with uncompressed records.
        /// </summary>
        public async Task SendAllHistoryOrder()
        {
            await InitSendAllHistoryConfig(false);
        }

        /// <summary>
        /// Starts an all-devices run with compressed records.
        /// </summary>
        public async Task SendAllHistoryCompressOrder()
        {
            await InitSendAllHistoryConfig(true);
        }

        /// <summary>
        /// Each auto run starts with a new report, the device index at 0 and every stored device as
        /// the target. Only the first device is reached with a scan. With no stored device the empty
        /// report is sent at once.
        /// </summary>
        private async Task InitSendAllHistoryConfig(bool isUseCompress)
        {
            _autoReciveAllHistoryMessage = new();
            _isReceiveAllSummary = true;
            _isAutoReciveAllHistoryUseCompress = isUseCompress;
            _waitForGetHistoryDeviceIndex = 0;
            // The order of this list is the visiting order for the whole run.
            this._waitForGetHistoryDeviceList = await _dbService.ReadBluetoothDeviceList();
            if (_waitForGetHistoryDeviceList.Count > 0)
            {
                await AutoGetAllHistoryFromOneDevice(true);
            }
            else
            {
                await FinishAutoGetAllHistoryFromDevice();
            }
        }

        /// <summary>
        /// Reads the device at the current counter with no bounds check; every caller checks that
        /// the counter is below the device count first. The counter itself is advanced inside
        /// SendCurrentHistoryListOrder.
        /// </summary>
        public async Task AutoGetAllHistoryFromOneDevice(bool useScan = false)
        {
            var uuid = this._waitForGetHistoryDeviceList[_waitForGetHistoryDeviceIndex].UUID;
            await SendCurrentHistoryListOrder(uuid,useScan);
        }

        /// <summary>
        /// One step of the download chain. While entries remain, it sends a 0% progress text, waits
        /// a second and requests the record; the package cases call back here after storing it.
        /// Once the index passes the end, it resets the queue and either moves to the next device
        /// or ends the run. For a queue of two, the third call finds index 2 and finishes.
        /// </summary>
        private async Task SendSingleCurrentHistoryOrder(bool isUseCompress)
        {
            var code = OperationCode.成功;
            string exMsg = null;
            try
            {
                if (_waitForGetTTResultIndex < _waitForGetTTResultList.Count)
                {
                    _isReceivingTTResult = true;
                    int idFromDevice = _waitForGetTTResultList[_waitForGetTTResultIndex].IdFromDevice;
                    string header = (_waitForGetTTResultIndex + 1) + "";
                    if (_isReceiveAllSummary)
                    {
                        header = $"({_waitForGetHistoryDeviceIndex}/{_waitForGetHistoryDeviceList.Count}){header}";
                    }
                    // The first progress text of each record, e.g. "1:0%" in manual mode or
                    // "(1/2)1:0%" in auto mode.
                    await OnDataReceive(ReceiveDataType.进度提示, header + ":" + 0.ToString() + "%");
                    await TimeDelayUtil.DelayFunc(1000);
                    await _bluetoothService.SendCurrentHistoryOrder(idFromDevice, isUseCompress);
                }
                else
                {
                    _isReceivingTTResult = false;
                    _waitForGetTTResultList.Clear();
                    _waitForGetTTResultIndex = 0;
                    if (_isReceiveAllSummary)
                    {
                        // In auto mode an emptied queue means this device is done, so the next
                        // device is fetched after a one-second pause or the report is sent.
                        if (_waitForGetHistoryDeviceIndex < _waitForGetHistoryDeviceList.Count)
                        {
                            await TimeDelayUtil.DelayFunc(1000);
                            await AutoGetAllHistoryFromOneDevice();
                        }
                        else
                        {
                            await FinishAutoGetAllHistoryFromDevice();
                        }
                    }
                }
            }
            catch (OperationCodeException ex)
            {
                code = ex.OperationCode;
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
                code = OperationCode.连续传输失败可能是信号干扰或设备电量过低;
            }
            finally
            {
                // Manual-mode failures become a message. Otherwise, once receiving has ended
                // outside auto mode, the refreshed summary list and the completion signal go out.
                // When an auto run ends through this method, Finish has already cleared the flag,
                // so those two replies are sent as well.
                if (code != OperationCode.成功 && !_isReceiveAllSummary)
                {
                    await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code, exMsg));
                }
                else if (!_isReceivingTTResult && !_isReceiveAllSummary)
                {
                    var historySummaryList = await _dbService.ReadTTResultSummaryList();
                    await OnDataReceive(ReceiveDataType.DB记录摘要, historySummaryList);
                    await OnDataReceive(ReceiveDataType.历史传输完成, []);
                }
            }
        }

        /// <summary>
        /// The flag is cleared before the report goes out, so any code that runs afterwards behaves
        /// as manual mode. The report object itself is the message, and a fresh report replaces it
        /// for the next run.
        /// </summary>
        private async Task FinishAutoGetAllHistoryFromDevice()
        {
            _isReceiveAllSummary = false;
            await OnDataReceive(ReceiveDataType.全局消息,
                _autoReciveAllHistoryMessage);
            _autoReciveAllHistoryMessage = new();
        }

        /// <summary>
        /// Starts from 记录存在场地范围. Any record with packages outside the map switches the code to
        /// 记录超出场地范围, and later records cannot switch it back. The check uses original records, not
        /// fixed ones, and an empty list reports the in-range code.
        /// </summary>
        public async Task CheckSessionValid(List<HistorySummary> summaries, MapInfo mapInfo)
        {
            var code = OperationCode.记录存在场地范围;
            string exMsg = null;
            try
            {
                foreach (var item in summaries)
                {
                    var ttResult = await _dbService.ReadOriginalTTresultById(item);
                    var result = MapUtil.IsInMap(mapInfo, ttResult.HistoryPackages);
                    if (!result)
                    {
                        code = OperationCode.记录超出场地范围;
                    }
                }
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
                code = OperationCode.修改失败可能是系统内存不足或权限不足;
            }
            finally
            {
                await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code, exMsg));
            }
        }

        /// <summary>
        /// On success the refreshed race list goes out before the message.
        /// </summary>
        public async Task ModifyRace(RaceSummary raceSummary)
        {
            var code = OperationCode.成功;
            string exMsg = null;
            try
            {
                await _dbService.ModifyRace(raceSummary);
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
                code = OperationCode.修改失败可能是系统内存不足或权限不足;
            }
            finally
            {
                if (code == OperationCode.成功)
                {
                    var raceList = await _dbService.ReadRaceList();
                    await OnDataReceive(ReceiveDataType.战术分析记录, raceList);
                }
                await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code, exMsg));
            }
        }

        /// <summary>
        /// Same reply pattern as ModifyRace: race list then message on success, message only on
        /// failure.
        /// </summary>
        public async Task DeleteRace(int id)
        {
            var code = OperationCode.成功;
            string exMsg = null;
            try
            {
                await _dbService.DeleteRace(id);
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
                code = OperationCode.修改失败可能是系统内存不足或权限不足;
            }
            finally
            {
                if (code == OperationCode.成功)
                {
                    var raceList = await _dbService.ReadRaceList();
                    await OnDataReceive(ReceiveDataType.战术分析记录, raceList);
                }
                await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code, exMsg));
            }
        }

        /// <summary>
        /// The permission request runs on the main thread, and its result reaches the outer
        /// variable through the closure. Any exception ends the call with nothing sent to the page.
        /// </summary>
        public async Task CheckAndRequestBluetoothPermission()
        {
            bool result = false;
            try
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
               {
                   result = await _bluetoothService.CheckAndRequestBluetoothPermissionAsync();
               });
                await OnDataReceive(ReceiveDataType.权限检查, result);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// As with the permission check, an exception leaves the page with no reply.
        /// </summary>
        public async Task CheckBluetoothEnable()
        {
            try
            {
                var isEnable = await _bluetoothService.CheckBluetoothEnable();
                await OnDataReceive(ReceiveDataType.蓝牙开关, isEnable);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// A false result is reported as 程序没有访问蓝牙权限 with no exception text; exceptions get the
        /// broader Bluetooth failure code.
        /// </summary>
        public async Task OpenBluetooth()
        {
            var code = OperationCode.成功;
            string exMsg = null;
            try
            {
                bool result = await _bluetoothService.OpenBluetooth();
                if (!result)
                {
                    code = OperationCode.程序没有访问蓝牙权限;
                }
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
                code = OperationCode.蓝牙操作意外终止可能是权限不足;
            }
            finally
            {
                await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code, exMsg));
            }
        }

        /// <summary>
        /// Every exception, OperationCodeException included, is reported as 未知错误, unlike the
        /// Bluetooth orders above that keep thrown codes.
        /// </summary>
        public async Task ClearDeviceHistoryByUUID(string uuid)
        {
            var code = OperationCode.成功;
            string exMsg = null;
            try
            {
                await _bluetoothService.SendClearHistoryOrder(uuid);
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
                code = OperationCode.未知错误;
            }
            finally
            {
                await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code, exMsg));
            }
        }

        /// <summary>
        /// Closes the main page's window first and then asks the application to quit.
        /// </summary>
        public void ExitApp()
        {
            Application.Current?.CloseWindow(Application.Current.MainPage.Window);
            Application.Current.Quit();
        }

        /// <summary>
        /// After the mock data is written, Init reloads every list on the page before the success
        /// message. A failure sends nothing.
        /// </summary>
        public async Task MockData()
        {
            var code = OperationCode.成功;
            try
            {
                await _dbService.MockData();
            }
            catch (Exception)
            {
                code = OperationCode.未知错误;
            }
            finally
            {
                if (code == OperationCode.成功)
                {
                    await Init();
                    await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code));
                }
            }
        }

        /// <summary>
        /// The database returns a JSON text, the export service writes it to a file named
        /// debug.debug, and the file is shared. The result message is sent in every case.
        /// </summary>
        public async Task HidenShare(HistorySummary summary)
        {
            var code = OperationCode.成功;
            string exMsg = null;
            try
            {
                var json = await _dbService.HidenShare(summary);

                var path = await _exportService.GetHidenRawSharePathAsync(json,"debug.debug");
                await Share.Default.RequestAsync(new ShareFileRequest
                {
                    Title = "Share Debug",
                    File = new ShareFile(path),
                });
            }
            catch (Exception ex)
            {
                exMsg = ex.Message;
                code = OperationCode.未知错误;
            }
            finally
            {
                await OnDataReceive(ReceiveDataType.全局消息, new SimpleMessage(code, exMsg));
            }
        }
    }
}
