using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Kiwi.Client.Client;
using Kiwi.Client.Common;
using Kiwi.Client.Common.Shared.TimeServices;
using Kiwi.Client.Loggers;
using Xunit;

namespace Kiwi.Client.Tests
{
    public class TimeCheckTests
    {
        private readonly MemoryLogDevice _log = TestSupport.UseMemoryLogger();
        private readonly Logger _logger = (Logger)LoggerManager.Instance.Logger;

        private static void UseTimeServer(string server)
        {
            var install = TestSupport.NewTempDir();
            File.WriteAllText(Path.Combine(install, SettingsManager.BASIC_SETTINGS_FILE_NAME), $"<ClientSettings><TimeServer>{server}</TimeServer></ClientSettings>");
            SettingsManager.Instance.InstallDirPath = install;
            GlobalSettings.Instance.Reload();
        }

        [Fact]
        public async Task TimeServerOnThisMachine_TellsItsTime_AndNoAnswerGivesNull()
        {
            var served = new DateTime(2031, 3, 4, 5, 6, 7, 500, DateTimeKind.Utc);
            using (var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var answered = Task.Run(() =>
                {
                    IPEndPoint client = null;
                    var request = server.Receive(ref client);
                    var answer = new byte[48];
                    answer[0] = 0x1C; // verze 3, rezim server
                    var ticks = (served - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks;
                    var seconds = (uint)(ticks / TimeSpan.TicksPerSecond);
                    var fraction = (uint)(((ulong)(ticks % TimeSpan.TicksPerSecond) << 32) / TimeSpan.TicksPerSecond);
                    for (var i = 0; i < 4; i++)
                    {
                        answer[40 + i] = (byte)(seconds >> (24 - 8 * i));
                        answer[44 + i] = (byte)(fraction >> (24 - 8 * i));
                    }
                    server.Send(answer, answer.Length, client);
                    return request[0];
                });
                UseTimeServer("127.0.0.1:" + ((IPEndPoint)server.Client.LocalEndPoint).Port);

                var fetched = SimpleTimeServices.Network.TryFetchTime(_logger);

                Assert.Equal(0x1B, await answered);
                Assert.NotNull(fetched);
                Assert.True((fetched.Value - served).Duration() < TimeSpan.FromMilliseconds(1));
            }

            int freePort;
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                freePort = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            UseTimeServer("127.0.0.1:" + freePort);
            Assert.Null(SimpleTimeServices.Network.TryFetchTime(_logger));
            Assert.True(_log.Contains("Nepodarilo se nacist cas z casoveho serveru 127.0.0.1:" + freePort));
            UseTimeServer("pool.ntp.org");
        }
    }
}
