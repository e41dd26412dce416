/*
 * Gets the phone's current position through MAUI Geolocation and reduces it to a SimpleLocation of
 * latitude and longitude. Every failure is turned into an OperationCodeException.
 */
using Microsoft.Maui.Devices.Sensors;
using static TraceTrainerNet8.Commons.MetaData;
using TraceTrainerNet8.Exceptions;
using TraceTrainerNet8.Models;

namespace TraceTrainerNet8.Stores
{
    public class PhoneStore
    {

        /// <summary>
        /// 获取手机当前Gps
        /// </summary>
        /// <returns></returns>
        /// <exception cref="OperationCodeException"></exception>
        public async Task<SimpleLocation> GetCurrentGPS()
        {
            CancellationTokenSource cancelTokenSource = new CancellationTokenSource();
           
            try
            {
               
                var request = new GeolocationRequest(GeolocationAccuracy.Best, TimeSpan.FromSeconds(10));
                // The request allows 10 seconds, but the token cancels after 5000 ms. The lookup
                // is therefore cut off at 5 seconds, and the resulting cancellation exception
                // reaches the general catch below.
                cancelTokenSource.CancelAfter(5000);
                Microsoft.Maui.Devices.Sensors.Location? location = await Geolocation.Default.GetLocationAsync(request, cancelTokenSource.Token);
                if (location != null)
                {
                    return new SimpleLocation( location.Latitude, location.Longitude );
                }
                else
                {
                    throw new OperationCodeException(OperationCode.手机GPS无数据);
                }
            }
            catch (OperationCodeException)
            {
                // Rethrowing here stops the 手机GPS无数据 thrown above from being caught by the general
                // handler and replaced with 手机GPS功能未开启或权限不足.
                throw;
            }
            catch (Exception e)
            {
                // Any other exception, including the timeout cancellation, is reported with this
                // single code, and the original exception is not kept.
                throw new OperationCodeException(OperationCode.手机GPS功能未开启或权限不足);
            }
            finally
            {
                cancelTokenSource.Dispose();
            }
        }
    }
}
