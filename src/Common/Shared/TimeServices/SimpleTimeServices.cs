using System;
using Kiwi.Client.Common.Interfaces;

namespace Kiwi.Client.Common.Shared.TimeServices
{
    public static class SimpleTimeServices
    {
        public static class Network
        {
            /// <summary>
            /// The time a time server tells, in UTC, or null.
            /// </summary>
            public static DateTime? TryFetchTime(INiceLogger logger)
            {
                throw new NotImplementedException("Issue 6: time check");
            }
        }

        public static class Local
        {
            /// <summary>
            /// Sets the system clock where the OS lets this program; false otherwise.
            /// </summary>
            public static bool TrySetTime(DateTime utc, INiceLogger logger)
            {
                throw new NotImplementedException("Issue 6: time check");
            }
        }
    }
}
