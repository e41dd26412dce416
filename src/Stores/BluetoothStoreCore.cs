/*
 * Wraps the Plugin.BLE adapter to scan for, connect to and talk with devices whose name contains
 * "$ACT", and turns their notification packets into typed results. Callers run StartScanAsync,
 * whose timeout handler publishes the found devices sorted by signal strength, then
 * ConnectDeviceAsync and then GetBluetoothServiceAsync. That last step stores the service, notify
 * and write characteristics in fields that SendDataAsync and the notification handler depend on.
 * Incoming packets are dispatched on their first byte into power, history summary, history point,
 * compressed history and current position results. Each result, and the operation code at the
 * start of scanning, connecting and service lookup, goes out through SendData to OnDataReceive,
 * while failures surface as OperationCodeException.
 */
namespace TraceTrainerNet8.Stores;

// 特征uuid
// 特征读写：6E400001-B5A3-F393-E0A9-E50E24DCCA9E
// 通知uuid ：6E400003-B5A3-F393-E0A9-E50E24DCCA9E
// 写入uuid ：6E400002-B5A3-F393-E0A9-E50E24DCCA9E

using Microsoft.Maui.ApplicationModel;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using System.Diagnostics;
using TraceTrainerNet8.Commons;
using static TraceTrainerNet8.Commons.MetaData;
using TraceTrainerNet8.Models;
using TraceTrainerNet8.Exceptions;

public class BluetoothStoreCore : IBluetoothStore
{
    /// <summary>
    /// Set by GetBluetoothServiceAsync and cleared by DisconnectAllDevices, together with the two
    /// characteristic fields below.
    /// </summary>
    private IService _service;
    private ICharacteristic _notifyService;
    private ICharacteristic _writeService;

    private readonly IBluetoothLE _currentBLE;
    private readonly IAdapter _currentAdapter;
    private const int SCAN_TIMEOUT = 4000;
    /// <summary>
    /// Static, so it is shared by every instance; scanning, connecting and service lookup each
    /// replace it with a new source that cancels itself after 5000 ms.
    /// </summary>
    private static CancellationTokenSource _scanCts;
    private static CancellationTokenSource _timeOutCts;
    /// <summary>
    /// Single outlet for all results: the first argument tells subscribers how to read the object
    /// array that follows.
    /// </summary>
    public event Func<ReceiveDataType, object[], Task> OnDataReceive;

    private readonly Guid _serviceID = Guid.Parse(BluetoothRequestProtocols.SERVICE_ID);

    private readonly Guid _notifyID = Guid.Parse(BluetoothRequestProtocols.NOTIFY_ID);

    private readonly Guid _writeID = Guid.Parse(BluetoothRequestProtocols.WRITE_ID);

    /// <summary>
    /// Binds to the process-wide Bluetooth instance, so every store created talks to the same
    /// adapter.
    /// </summary>
    public BluetoothStoreCore()
    {
        _currentBLE = CrossBluetoothLE.Current;
        _currentAdapter = CrossBluetoothLE.Current.Adapter;

        _currentBLE.StateChanged += _currentBLE_StateChanged;
        _currentAdapter.DeviceConnected += _currentAdapter_DeviceConnected;
    }

    private void _currentBLE_StateChanged(object sender, Plugin.BLE.Abstractions.EventArgs.BluetoothStateChangedArgs e)
    {
    }

    private void _currentAdapter_DeviceConnected(object sender, DeviceEventArgs e)
    {
    }

    /// <summary>
    /// Drops the stored service and characteristics and unhooks the notification handler before
    /// disconnecting, so no packets are decoded for a link being closed; only devices whose name
    /// contains "$ACT" are disconnected.
    /// </summary>
    public async Task DisconnectAllDevices()
    {
        var connectedDevice = _currentAdapter.ConnectedDevices;
        foreach (var device in connectedDevice)
        {
            if (_service != null)
            {
                _service = null;
            }

            if (_notifyService != null)
            {
                _notifyService.ValueUpdated -= _notifyService_ValueUpdated;
                _notifyService = null;
            }

            if (_writeService != null)
            {
                _writeService = null;
            }

            if (device.Name != null && device.Name.Contains("$ACT"))
            {
                await _currentAdapter.DisconnectDeviceAsync(device);
            }
        }
    }

    /// <summary>
    /// Checks run in order and the first failing one throws its own code, so a phone with Bluetooth
    /// off reports that before any permission prompt. The device list is not returned here; it
    /// arrives through the ScanTimeoutElapsed handler.
    /// </summary>
    public async Task<bool> StartScanAsync()
    {
        await SendData(ReceiveDataType.仅操作符, OperationCode.查找设备);
        if (!_currentBLE.IsOn) // 1、蓝牙功能是否开启
        {
            throw new OperationCodeException(OperationCode.蓝牙功能未开启);
        }

        if (!_currentBLE.IsAvailable) // 2、设备是否支持蓝牙低功耗
        {
            throw new OperationCodeException(OperationCode.设备不支持蓝牙低功耗);
        }

        var isPermissionPass = await CheckAndRequestBluetoothPermissionAsync(); // 3、程序是否有访问蓝牙权限
        if (!isPermissionPass)
        {
            throw new OperationCodeException(OperationCode.程序没有访问蓝牙权限);
        }

        // The adapter timeout of SCAN_TIMEOUT (4000 ms) normally ends the scan first and fires the
        // list handler; this 5000 ms token is a backstop, and its cancellation is swallowed below.
        _scanCts = new CancellationTokenSource(5000);
        try
        {
            _currentAdapter.DeviceDiscovered += _currentAdapter_DeviceDiscovered;
            _currentAdapter.ScanTimeoutElapsed += _currentAdapter_ScanTimeoutElapsed;
            _currentAdapter.ScanTimeout = SCAN_TIMEOUT;
            _currentAdapter.ScanMode = ScanMode.LowPower;
            // Passing no service filter makes the adapter report every nearby device; filtering by
            // name happens in the handlers.
            await _currentAdapter.StartScanningForDevicesAsync(null, null, false, _scanCts.Token);
        }
        catch (OperationCanceledException)
        {
            // ignored
        }
        catch (Exception e)
        {
            throw;
        }
        finally
        {
            // Both handlers are removed whatever the outcome, so repeated scans do not stack
            // subscriptions and report each device more than once.
            _currentAdapter.DeviceDiscovered -= _currentAdapter_DeviceDiscovered;
            _currentAdapter.ScanTimeoutElapsed -= _currentAdapter_ScanTimeoutElapsed;
        }

        // Reaching this point means the permission check passed, so the value returned is always
        // true.
        return isPermissionPass;
    }

    /// <summary>
    /// Virtual so a platform subclass can perform a real permission request; here it always grants.
    /// </summary>
    public virtual async Task<bool> CheckAndRequestBluetoothPermissionAsync()
    {
        // 检查蓝牙权限是否打开。

        return await Task.FromResult(true);
    }

    /// <summary>
    /// Reflects only the permission result, not whether the radio is on.
    /// </summary>
    public virtual async Task<bool> IsBluetoothEnable()
    {
        if (await CheckAndRequestBluetoothPermissionAsync())
        {
            // Bluetooth权限允许时，可能蓝牙开启或者未开启
            return await Task.FromResult(true);
        }

        // 有Bluetooth权限申请失败的可能性
        return await Task.FromResult(false);
    }

    /// <summary>
    /// The device must be in DiscoveredDevices, so a scan has to run first; any failure, including
    /// the 5000 ms cancellation, is reported as a single timeout code.
    /// </summary>
    public async Task ConnectDeviceAsync(Guid guid)
    {
        await SendData(ReceiveDataType.仅操作符, OperationCode.连接设备);
        var localDevice = _currentAdapter.DiscoveredDevices.FirstOrDefault(x => x.Id == guid);
        if (localDevice == null) throw new OperationCodeException(OperationCode.找不到设备可能是信号不好);
        _scanCts = new CancellationTokenSource(5000);
        try
        {
            await _currentAdapter.ConnectToDeviceAsync(localDevice, new ConnectParameters(false, true), _scanCts.Token);
        }
        catch (Exception e)
        {
            throw new OperationCodeException(OperationCode.访问超时可能是信号不好);
        }
    }

    /// <summary>
    /// Expects a device already connected by ConnectDeviceAsync. Succeeds only when the service and
    /// both characteristics are found; then it subscribes to notifications and starts them so
    /// packets reach _notifyService_ValueUpdated.
    /// </summary>
    public async Task GetBluetoothServiceAsync(Guid guid)
    {
        await SendData(ReceiveDataType.仅操作符, OperationCode.获取服务);
        var bGetServiceSuccess = true;
        var localDevice = _currentAdapter.ConnectedDevices.FirstOrDefault(x => x.Id == guid);
        if (localDevice == null) throw new OperationCodeException(OperationCode.找不到设备可能是信号不好);
        _scanCts = new CancellationTokenSource(5000);
        _timeOutCts = new CancellationTokenSource();
        try
        {
            _timeOutCts.CancelAfter(10000);
            // Only this lookup is bound to the 5000 ms token; the characteristic lookups run
            // without a token.
            _service = await localDevice.GetServiceAsync(_serviceID, _scanCts.Token);
            if (_service != null)
            {
                _notifyService = await _service.GetCharacteristicAsync(_notifyID);
                if (_notifyService == null) bGetServiceSuccess = false;
                _writeService = await _service.GetCharacteristicAsync(_writeID);
                if (_writeService != null)
                {
                    // Writes are sent without waiting for an acknowledgement from the device.
                    _writeService.WriteType = CharacteristicWriteType.WithoutResponse;
                }
                else
                {
                    bGetServiceSuccess = false;
                }
            }
            else
            {
                bGetServiceSuccess = false;
            }

            if (bGetServiceSuccess)
            {
                // Subscribing before StartUpdatesAsync means the first notification after updates
                // begin is not missed.
                _notifyService.ValueUpdated += _notifyService_ValueUpdated;
                await _notifyService.StartUpdatesAsync();
                return;
            }

            // Thrown inside the try but kept as is, because the OperationCodeException catch
            // rethrows it before the general catch could remap it.
            throw new OperationCodeException(OperationCode.获取服务失败可能是信号不好);
        }
        catch (OperationCanceledException e)
        {
            // Catch order matters: cancellation maps to a Bluetooth timeout code, the code's own
            // exceptions pass through, and anything else becomes a signal timeout.
            throw new OperationCodeException(OperationCode.蓝牙功能超时);
        }
        catch (OperationCodeException)
        {
            throw;
        }
        catch (Exception e)
        {
            throw new OperationCodeException(OperationCode.访问超时可能是信号不好);
        }
        finally
        {
            _timeOutCts.Dispose();
        }
    }

    public virtual async Task<bool> OpenBluetooth()
    {
        return await Task.FromResult(true);
    }

    /// <summary>
    /// Reads battery data from the advertisement during the scan, so the level can be shown before
    /// connecting; each manufacturer-specific record of a matching device yields one power report.
    /// </summary>
    private async void _currentAdapter_DeviceDiscovered(object sender, DeviceEventArgs e)
    {
        // 广播记录，包含基本的蓝牙设备信息和广告数据
        if (e.Device.AdvertisementRecords != null)
        {
            if (e.Device.Name != null && e.Device.Name.Contains("$ACT"))
            {
                foreach (var record in e.Device.AdvertisementRecords)
                {
                    if (record.Type == AdvertisementRecordType.ManufacturerSpecificData)
                    {
                        byte[] remainByte = { 0x1 }; // 备份数据包最后面加一个1，因为不一定有数据。防止出现错误
                        // The bytes after the first 14 of the record, plus the appended 0x1, are
                        // turned into the raw power value that SendPowerInfo converts to a
                        // percentage.
                        var powerInfo = ByteUtil.GetUint(record.Data.Skip(14).ToArray().Concat(remainByte)
                            .ToArray()); // 提取备份数据包里的电量数据
                        await SendPowerInfo(powerInfo, e.Device.Id);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Builds the scan result from everything the adapter has discovered by the time the scan
    /// timeout fires, keeping only "$ACT" devices.
    /// </summary>
    private async void _currentAdapter_ScanTimeoutElapsed(object sender, EventArgs e)
    {
        var deviceList = new List<Device>();
        foreach (var device in _currentAdapter.DiscoveredDevices)
        {
            if (device.Name != null && device.Name.Contains("$ACT"))
            {
                deviceList.Add(new Device()
                {
                    UUID = device.Id.ToString(),
                    Name = device.Name,
                    Rssi = device.Rssi
                });
            }
        }

        deviceList = deviceList.OrderByDescending(x => x.Rssi)
            .ToList(); // 根据信号强度从高到低排序
        // Sent with the scan-list type so subscribers receive the list as the single payload
        // object.
        await SendData(ReceiveDataType.扫描列表, deviceList);
    }

    /// <summary>
    /// Marshals the write onto the main thread and awaits it there; it writes through the
    /// characteristic stored by GetBluetoothServiceAsync, so that call has to have succeeded first.
    /// </summary>
    public async Task SendDataAsync(byte[] bytes)
    {
        // https://learn.microsoft.com/en-us/xamarin/essentials/main-thread
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            try
            {
                await _writeService.WriteAsync(bytes);
            }
            catch (Exception e)
            {
                throw;
            }
        });
    }

    /// <summary>
    /// Runs for every notification once GetBluetoothServiceAsync has subscribed it. The first byte
    /// selects the packet kind, and each branch checks the length before reading fixed offsets, so
    /// short packets are skipped instead of throwing.
    /// </summary>
    private async void _notifyService_ValueUpdated(object sender, CharacteristicUpdatedEventArgs e)
    {
        var packageBytes = e.Characteristic.Value;
        Debug.WriteLine(
            $"{DateTime.Now}, 收到特征值更新事件, 特征值={e.Characteristic.Id}, 设备UUID={e.Characteristic.Service.Device.Id},数据包长度={packageBytes?.Length}"
        );
        if (packageBytes == null || packageBytes.Length == 0)
        {
            return;
        }

        switch (packageBytes[0])
        {
            case BluetoothRequestProtocols.RETURN_VERSION_POWER_GPSSTATE: // 电量，主动发送  RECEIVE_COMMAND_POWER
            {
                // Power packets need at least 4 bytes because the value sits at offsets 2 and 3;
                // the byte at offset 1 is not read.
                if (packageBytes.Length < 4)
                {
                    break;
                }

                byte[] powers = new byte[2];
                Array.Copy(packageBytes, 2, powers, 0, 2);
                var powerInfo = ByteUtil.GetUint(powers);
                await SendPowerInfo(powerInfo, e.Characteristic.Service.Device.Id);
                break;
            }
            case BluetoothRequestProtocols.RETURN_FILESUMMARY: // 历史记录概述  RECEIVE_COMMAND_HISTORY_SUMMARY
            {
                try
                {
                    var reading = true;
                    // Drops the type byte. Example: a 46-byte packet leaves 45 bytes, which decode
                    // as two summaries and a 3-byte remainder.
                    var rest = packageBytes.Skip(1).ToArray();
                    while (reading)
                    {
                        // Summary records are 21 bytes each after the type byte: day and month,
                        // start time, 4 unused bytes and end time (4 bytes each), point count and
                        // record id (2 each), file state (1). A tail shorter than 21 bytes is
                        // ignored, and each full record is sent as it is decoded.
                        if (rest.Length >= 21)
                        {
                            var summaryBytes = rest.Take(21).ToArray();
                            rest = rest.Skip(21).ToArray();
                            byte[] dayMonthBytes = new byte[4], startBytes = new byte[4], endBytes = new byte[4];
                            byte[] pointCountBytes = new byte[2], idBytes = new byte[2];
                            byte[] fileStateBytes = new byte[1];
                            Array.Copy(summaryBytes, 0, dayMonthBytes, 0, 4);
                            Array.Copy(summaryBytes, 4, startBytes, 0, 4);
                            Array.Copy(summaryBytes, 12, endBytes, 0, 4);
                            Array.Copy(summaryBytes, 16, pointCountBytes, 0, 2);
                            Array.Copy(summaryBytes, 18, idBytes, 0, 2);
                            Array.Copy(summaryBytes, 20, fileStateBytes, 0, 1);
                            var uuid = e.Characteristic.Service.Device.Id.ToString();
                            var pointCount = ByteUtil.GetUint(pointCountBytes);
                            var idFromDevice = ByteUtil.GetUint(idBytes);
                            // Start and end times arrive as milliseconds. Example: 72500 becomes 72.5.
                            var startSecond = ByteUtil.GetUint(startBytes) / 1000d;
                            var endSecond = ByteUtil.GetUint(endBytes) / 1000d;
                            var dayMonth = ByteUtil.GetUint(dayMonthBytes);
                            // Each summary is published on its own, so one packet can raise
                            // several events.
                            await SendData(ReceiveDataType.设备记录摘要, new HistorySummary(idFromDevice,
                                fileStateBytes[0],
                                dayMonth, startSecond, endSecond,
                                pointCount, uuid));
                        }
                        else
                        {
                            reading = false;
                        }
                    }
                }
                catch (Exception)
                {
                    throw;
                }

                break;
            }
            case BluetoothRequestProtocols.RETURN_PERSISTENT_GPS_DATA: // 详细历史记录  RECEIVE_COMMAND_HISTORY_PACKAGE
            {
                // Layout is the type byte, a 2-byte package number, then 12-byte points of time, x
                // and y (4 bytes each).
                if (packageBytes.Length < 3)
                {
                    break;
                }

                try
                {
                    var reading = true;
                    var bytes = new byte[2];
                    Array.Copy(packageBytes, 1, bytes, 0, 2);
                    var rest = packageBytes.Skip(3).ToArray();
                    var dataPackageNo = ByteUtil.GetUint(bytes);
                    var historyPackage = new HistoryPackage(dataPackageNo);
                    while (reading)
                    {
                        // 现在是12，之前是10，查看蓝牙协议注意
                        if (rest.Length >= 12)
                        {
                            var pointBytes = rest.Take(12).ToArray();
                            rest = rest.Skip(12).ToArray(); // 除去12个
                            byte[] time = new byte[4], x = new byte[4], y = new byte[4];
                            Array.Copy(pointBytes, 0, time, 0, 4);
                            Array.Copy(pointBytes, 4, x, 0, 4);
                            Array.Copy(pointBytes, 8, y, 0, 4);
                            var xInt = ByteUtil.GetInt(x);
                            var yInt = ByteUtil.GetInt(y);
                            // A point whose first time byte is 0xFF is dropped, although the 12
                            // bytes are still consumed.
                            if (time[0] != 0xFF)
                            {
                                var s = new SimpleLocation(xInt, yInt, ByteUtil.GetUint(time));
                                historyPackage.AddSimpleLocation(s);
                            }
                        }
                        else
                        {
                            reading = false;
                            // The package is published once, after the remainder drops below 12
                            // bytes, with the package number also passed on its own ahead of the
                            // package.
                            await SendData(ReceiveDataType.历史数据包, dataPackageNo, historyPackage);
                        }
                    }
                }
                catch (Exception)
                {
                    throw;
                }

                break;
            }
            case BluetoothRequestProtocols.RETURN_LATITUDE_LONGITUDE: // 当前坐标，主动发送  RECEIVE_COMMAND_RELATED_PATH_COORDINATE
            {
                if (packageBytes.Length < 2)
                {
                    break;
                }

                // Byte 1 is a flag: 0x01 means 8 bytes of x and y follow from offset 2; any other
                // value publishes (0, 0).
                if (packageBytes[1] == 0x01)
                {
                    if (packageBytes.Length < 10)
                    {
                        break;
                    }

                    var xsrc = new byte[4];
                    var ysrc = new byte[4];
                    Array.Copy(packageBytes, 2, xsrc, 0, 4);
                    Array.Copy(packageBytes, 6, ysrc, 0, 4);
                    var xValue = ByteUtil.GetInt(xsrc);
                    var yValue = ByteUtil.GetInt(ysrc);
                    await SendData(ReceiveDataType.当前坐标, new SimpleLocation(xValue, yValue));
                }
                else
                {
                    await SendData(ReceiveDataType.当前坐标, new SimpleLocation(0, 0));
                }

                break;
            }
            case BluetoothRequestProtocols.RETURN_PERSISTENT_GPS_DATA_COMPRESS: // 增量历史数据包：起始点之后每2个byte是坐标增量
            {
                // The 1 type byte plus a 10-byte header of start time (2), latitude (4) and
                // longitude (4) must be present; pairs of one-byte deltas follow.
                if (packageBytes.Length < 11)
                {
                    break;
                }

                try
                {
                    var reading = true;
                    // The start point counts as index 0, so the first delta point gets index 1.
                    var pointIndex = 1;
                    var historyPackage = new HistoryPackage(true);
                    var rest = packageBytes.Skip(1).ToArray();
                    var header = rest.Take(10).ToArray();
                    rest = rest.Skip(10).ToArray();
                    byte[] startTime = new byte[2], latitude = new byte[4], longitude = new byte[4];
                    Array.Copy(header, 0, startTime, 0, 2);
                    Array.Copy(header, 2, latitude, 0, 4);
                    Array.Copy(header, 6, longitude, 0, 4);
                    var startLocation = new SimpleLocation(ByteUtil.GetInt(latitude), ByteUtil.GetInt(longitude),
                        ByteUtil.GetUint(startTime) * 500);
                    // Example: a start-time value of 10 gives 5000, so the point at index 1 gets
                    // 5500 and index 2 gets 6000.
                    var relateStartTime = ByteUtil.GetUint(startTime) * 500;
                    var nowLatitude = ByteUtil.GetInt(latitude);
                    var nowLongitude = ByteUtil.GetInt(longitude);
                    historyPackage.AddSimpleLocation(startLocation);
                    while (reading)
                    {
                        if (rest.Length >= 2)
                        {
                            var pair = rest.Take(2).ToArray();
                            rest = rest.Skip(2).ToArray();
                            byte[] deltaX = new byte[1], deltaY = new byte[1];
                            Array.Copy(pair, 0, deltaX, 0, 1);
                            Array.Copy(pair, 1, deltaY, 0, 1);
                            var dx = ByteUtil.GetInt(deltaX);
                            // A dx of -128 is a gap marker: the index advances by 1 plus the
                            // unsigned dy, so with pointIndex 3 and dy 4 the next decoded point
                            // gets index 8.
                            if (dx == -128) // 跳过若干个点
                            {
                                pointIndex++;
                                pointIndex += ByteUtil.GetUint(deltaY);
                            }
                            else
                            {
                                var dy = ByteUtil.GetInt(deltaY);
                                // Deltas are scaled by 8 and accumulated. Example: dx 3 and dy -2
                                // move latitude by +24 and longitude by -16 from the previous
                                // point.
                                nowLatitude += dx * 8;
                                nowLongitude += dy * 8;
                                var location = new SimpleLocation(nowLatitude, nowLongitude,
                                    pointIndex * 500 + relateStartTime);
                                historyPackage.AddSimpleLocation(location);
                                pointIndex++;
                            }
                        }
                        else
                        {
                            reading = false;
                            // One event per packet, published after the trailing odd byte, if any,
                            // is left unread.
                            await SendData(ReceiveDataType.增量历史数据包, historyPackage);
                        }
                    }
                }
                catch (Exception)
                {
                    throw;
                }

                break;
            }
        }
    }

    /// <summary>
    /// Maps the raw value linearly and clamps to 0..100. Example: 375 gives (375-330)/0.9 = 50, 420
    /// gives 100, and 300 gives a negative result clamped to 0.
    /// </summary>
    private async Task SendPowerInfo(int power, Guid deviceId)
    {
        var percent = (power - 330) / 0.9;
        if (percent > 100)
        {
            percent = 100;
        }
        else if (percent < 0)
        {
            percent = 0;
        }
        // The cast truncates, so 49.9 is reported as 49.
        await SendData(ReceiveDataType.电量, deviceId, (int)percent);
    }

    /// <summary>
    /// Awaits the subscriber's task, so an exception thrown by a handler returns into the calling
    /// decoder or public method.
    /// </summary>
    private async Task SendData(ReceiveDataType dataType, params object[] objects)
    {
        // With no subscriber the data is dropped.
        await (OnDataReceive?.Invoke(dataType, objects) ?? Task.CompletedTask);// 接收数据也必须做成事件模式，还有深思熟虑蓝牙的线程
    }
}
