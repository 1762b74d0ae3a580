using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Kiwi.Client.Loggers.Sentry;
using log4net.Core;
using Xunit;

namespace Kiwi.Client.Tests
{
    public class SentryAppenderTests
    {
        [Fact]
        public async Task Append_SendsEventWithTagsAndEnvironmentToConfiguredDsn()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();
                var received = Task.Run(() =>
                {
                    var context = listener.GetContext();
                    var body = context.Request.Headers["Content-Encoding"] == "gzip"
                        ? new GZipStream(context.Request.InputStream, CompressionMode.Decompress)
                        : context.Request.InputStream;
                    var text = new StreamReader(body).ReadToEnd();
                    context.Response.StatusCode = 200;
                    context.Response.Close();
                    return text;
                });

                var appender = new SentryAppender { Dsn = $"http://key@127.0.0.1:{port}/1" };
                appender.AddTag("software_id", "kiosk-7");
                appender.ActivateOptions();
                appender.DoAppend(new LoggingEvent(typeof(SentryAppenderTests), null, "SentryLogger", Level.Error, "disk is full", new IOException("no space")));

                Assert.Same(received, await Task.WhenAny(received, Task.Delay(TimeSpan.FromSeconds(20))));
                var sent = await received;
                Assert.Contains("disk is full", sent);
                Assert.Contains("\"software_id\":\"kiosk-7\"", sent);
                Assert.Contains("\"OsVersion\"", sent);
                Assert.Contains("no space", sent);
                appender.Close();
            }
        }
    }
}
