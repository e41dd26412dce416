/*
 * Blocks a thread-pool thread with Thread.Sleep inside Task.Run, so the caller's own thread is
 * free while awaiting.
 */
namespace TraceTrainerNet8.Commons
{
    public static class TimeDelayUtil
    {
        public static async Task DelayFunc(int milliseconds)
        {
            await Task.Run(() =>
            {
                Thread.Sleep(milliseconds);
            });
        }
    }
}
