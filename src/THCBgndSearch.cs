/*
 * Runs a background loop that repeatedly looks up a target device through THCControl.SearchDevice
 * and keeps the latest result for callers to poll. set_dev_to_search chooses the target, start
 * launches the loop through an asynchronous delegate call, found returns the most recent result,
 * and stop raises a flag that the loop checks before each pass. All state is static, shared across
 * threads and guarded by one lock object.
 */
using System.Threading;
using ZennoRix.Devices;
namespace ZennoRix.THC
{
    public class THCBgndSearch
    {
        private static object mutex;
        private static DevDescr dev_to_search;
        private static IPDevDescr founded_dev;
        private static bool stop_search;
        private static THCLogger Logger;
        static THCBgndSearch()
        {
            mutex = new object();
            dev_to_search = null;
            founded_dev = null;
            stop_search = false;
            Logger = null;
        }
        private static void threadfunc()
        {
            IPDevDescr found_dev = null;
            while (!stop_search)
            {
                DevDescr tmp;
                // Copy the target under the lock so the slow search runs without holding it,
                // leaving set_dev_to_search and found free to proceed meanwhile.
                lock (mutex)
                {
                    tmp = dev_to_search;
                }
                // A null target is passed through as is.
                found_dev = THCControl.SearchDevice(tmp, Logger);
                lock (mutex)
                {
                    // Each pass overwrites the previous result, so found reports only the latest
                    // search.
                    founded_dev = found_dev;
                }
                // Passes are at least five seconds apart, and after stop the loop exits only once
                // the current search and sleep finish.
                Thread.Sleep(5000);
            }
        }
        public static void set_dev_to_search(DevDescr a_dev_to_search)
        {
            lock (mutex)
            {
                dev_to_search = a_dev_to_search;
            }
        }
        public static void start()
        {
            ThreadStart ts = new ThreadStart(threadfunc);
            ts.BeginInvoke(null, null);
        }
        public static void stop()
        {
            lock (mutex)
            {
                stop_search = true;
            }
        }
        public static IPDevDescr found()
        {
            lock (mutex)
            {
                return founded_dev;
            }
        }
    }
}
