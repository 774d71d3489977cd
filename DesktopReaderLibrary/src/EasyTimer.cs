using System;
using System.Threading.Tasks;

namespace DesktopReaderLibrary
{
    public static class EasyTimer
    {
        /// <summary>
        /// Runs method once on a pool thread after delayInMilliseconds.
        /// </summary>
        public static void SetTimeout(Action method, int delayInMilliseconds)
        {
            Task.Delay(delayInMilliseconds).ContinueWith(t => method());
        }
    }
}
