using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Kiwi.Client.Common.Interfaces;

namespace Kiwi.Client.Common.Shared.TimeServices
{
    public static class SimpleTimeServices
    {
        public static class Network
        {
            private const int NTP_PORT = 123;
            private const int TIMEOUT_MS = 5000;
            private static readonly DateTime NTP_EPOCH = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            /// <summary>
            /// The time a time server tells, in UTC, or null. The server is GlobalSettings.TimeServer
            /// (host, or host:port), asked with a plain SNTP query.
            /// </summary>
            public static DateTime? TryFetchTime(INiceLogger logger)
            {
                var server = GlobalSettings.Instance.TimeServer;
                try
                {
                    var parts = server.Split(':');
                    var request = new byte[48];
                    request[0] = 0x1B; // bez varovani, verze 3, rezim klient

                    using (var udp = new UdpClient())
                    {
                        udp.Client.ReceiveTimeout = TIMEOUT_MS;
                        udp.Connect(parts[0], parts.Length > 1 ? int.Parse(parts[1]) : NTP_PORT);
                        udp.Send(request, request.Length);
                        IPEndPoint remote = null;
                        var answer = udp.Receive(ref remote);
                        if (answer.Length < 48)
                            throw new InvalidOperationException("Kratka odpoved casoveho serveru: " + answer.Length + " B");

                        // transmit timestamp: sekundy od 1900 a zlomek sekundy (2^-32 s), big endian
                        ulong seconds = (ulong)answer[40] << 24 | (ulong)answer[41] << 16 | (ulong)answer[42] << 8 | answer[43];
                        ulong fraction = (ulong)answer[44] << 24 | (ulong)answer[45] << 16 | (ulong)answer[46] << 8 | answer[47];
                        return NTP_EPOCH.AddSeconds(seconds).AddTicks((long)((fraction * TimeSpan.TicksPerSecond) >> 32));
                    }
                }
                catch (Exception e)
                {
                    logger?.Warning(typeof(SimpleTimeServices), e, "Nepodarilo se nacist cas z casoveho serveru " + server);
                    return null;
                }
            }
        }

        public static class Local
        {
            [StructLayout(LayoutKind.Sequential)]
            private struct SystemTime
            {
                public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
            }

            [DllImport("kernel32.dll", SetLastError = true)]
            private static extern bool SetSystemTime(ref SystemTime time);

            /// <summary>
            /// Sets the system clock where the OS lets this program; false otherwise.
            /// </summary>
            public static bool TrySetTime(DateTime utc, INiceLogger logger)
            {
                try
                {
                    var time = new SystemTime
                    {
                        Year = (ushort)utc.Year, Month = (ushort)utc.Month, Day = (ushort)utc.Day,
                        Hour = (ushort)utc.Hour, Minute = (ushort)utc.Minute, Second = (ushort)utc.Second, Milliseconds = (ushort)utc.Millisecond
                    };
                    if (SetSystemTime(ref time))
                        return true;

                    logger?.Warning(typeof(SimpleTimeServices), "Systemovy cas nelze nastavit, chyba " + Marshal.GetLastWin32Error());
                }
                catch (Exception e)
                {
                    logger?.Warning(typeof(SimpleTimeServices), e, "Systemovy cas nelze nastavit.");
                }
                return false;
            }
        }
    }
}
