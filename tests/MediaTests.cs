#pragma warning disable xUnit1031 // the program's own tasks are waited on, as it does
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Ionic.Zip;
using Kiwi.Client.Client;
using Kiwi.Client.Configuration.Confman;
using Kiwi.Client.Configuration.Enums.Paths;
using Kiwi.Client.Configuration.Types.Settings;
using Kiwi.Client.Modern.Model.StartupJobs;
using Kiwi.Client.Modules.Events;
using Kiwi.Client.Modules.Events.Events;
using Kiwi.Client.Modules.Interfaces.Base;
using Xunit;

namespace Kiwi.Client.Tests
{
    public class MediaTests : IDisposable
    {
        private readonly LocalHttp _http = new LocalHttp();

        public MediaTests()
        {
            UpdaterTests.StartClient();
            new ModuleProviderJob().Startup();
        }

        public void Dispose()
        {
            _http.Dispose();
            UpdaterTests.StopClient();
        }

        private static string Content(params string[] parts) => Path.Combine(new[] { (string)PathDirectory.GetFolderPath(KnownFolder.Content) }.Concat(parts).ToArray());

        private string Cached(string name) => Path.Combine(PathDirectory.GetFolderPath(KnownFolder.MediaCache), "127.0.0.1", new Uri(_http.Root).Port.ToString(), name);

        private string Medium(string id, string name, string mime, string extra = "") =>
            $"<Medium Id=\"{id}\" Name=\"{name}\" FileName=\"{name}\" UriPath=\"{_http.Root}{name}\" MimeType=\"{mime}\"{extra}";

        /// <summary>AES-256-CBC as Crypto reads it: IV first, key the SHA-256 of the key text.</summary>
        private static byte[] Encrypt(string text, string key)
        {
            using (var aes = Aes.Create())
            using (var sha = SHA256.Create())
            using (var output = new MemoryStream())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
                output.Write(aes.IV, 0, aes.IV.Length);
                using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    var data = Encoding.UTF8.GetBytes(text);
                    crypto.Write(data, 0, data.Length);
                }
                return output.ToArray();
            }
        }

        [Fact]
        public void CompleteSettingsMedia_LandInCacheExtractedDecryptedAndSubtitled_AndOldSubtitlesGo()
        {
            _http.Files["a.jpg"] = new byte[] { 1, 2, 3 };
            _http.Files["sub.srt"] = Encoding.UTF8.GetBytes("1\n00:00:01,000 --> 00:00:02,000\nAhoj\n");
            using (var zip = new ZipFile())
            using (var packed = new MemoryStream())
            {
                zip.AddEntry("secret.txt.enc", Encrypt("tajny obsah", "CHANGEME"));
                zip.Save(packed);
                _http.Files["pack.zip"] = packed.ToArray();
            }
            var local = Path.Combine(TestSupport.NewTempDir(), "local.jpg");
            File.WriteAllText(local, "local");
            var localMedium = $"<Medium Id=\"L\" Name=\"local.jpg\" UriPath=\"{new Uri(local)}\" MimeType=\"image/jpeg\"/>";

            var job = UpdaterTests.LoadCompleteSettings("<MediaList>" + Medium("A", "a.jpg", "image/jpeg", "/>") + Medium("Z", "pack.zip", "application/zip", "/>")
                + Medium("S", "sub.srt", "text/srt", "><Parameter Name=\"lang\" Value=\"cs\"/></Medium>") + localMedium + "</MediaList>");
            try
            {
                Assert.True(TestSupport.WaitFor(() => File.Exists(Content("subtitles", "sub.srt.xml")) && File.Exists(Content("components", "pack", "secret.txt"))
                    && File.Exists(Cached("a.jpg")) && File.Exists(Content("subtitles", "sub.srt")), 20));
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Cached("a.jpg")));
                Assert.Equal("tajny obsah", File.ReadAllText(Content("components", "pack", "secret.txt")));
                Assert.Contains("<lang>cs</lang>", File.ReadAllText(Content("subtitles", "sub.srt.xml")));
                var localResult = DataSupplier.Instance.RequestData(new MediumSettings { Id = "L", UriPath = new Uri(local) }).MediumProcessing.Result;
                Assert.Equal(local, localResult.Location.LocalPath);
                Assert.Equal(3, _http.Hits);

                UpdaterTests.LoadCompleteSettings("<MediaList>" + Medium("A", "a.jpg", "image/jpeg", "/>") + "</MediaList>", job);
                Assert.True(TestSupport.WaitFor(() => !Directory.EnumerateFiles(Content("subtitles")).Any(), 20));
                Assert.True(File.Exists(Cached("a.jpg")));
            }
            finally
            {
                job.Shutdown();
            }
        }

        [Fact]
        public void CachedMedium_IsReusedUntilItsMd5Differs()
        {
            var data = Encoding.UTF8.GetBytes("<html/>");
            _http.Files["page.html"] = data;
            string md5;
            using (var hash = MD5.Create())
                md5 = BitConverter.ToString(hash.ComputeHash(data)).Replace("-", "").ToLower();
            var medium = new MediumSettings { Id = "W", Name = "page.html", UriPath = new Uri(_http.Root + "page.html"), MimeType = "application/x-kiwi-web-1", Md5 = md5 };
            var invalidated = 0;
            using (EventBus.Instance.SubscribeToEvent<InvalidateImageCacheEvent>(SubscribingModules.All, _ => invalidated++))
            {
                var first = DataSupplier.Instance.RequestData(medium).MediumProcessing.Result;
                DataSupplier.Instance.RequestData(medium).MediumProcessing.Wait();
                Assert.Equal(Cached("page.html"), first.Location.LocalPath);
                Assert.Equal(1, _http.Hits);

                medium.Md5 = "0123456789abcdef0123456789abcdef";
                DataSupplier.Instance.RequestData(medium).MediumProcessing.Wait();
                Assert.Equal(2, _http.Hits);
                Assert.Equal(1, invalidated);
            }
        }

        [Fact]
        public void DoMigration_CopiesMatchingFileToMappedPlaceAndRemovesEveryFile()
        {
            var content = TestSupport.NewTempDir();
            File.WriteAllText(Path.Combine(content, "clip one.mp4"), "clip");
            File.WriteAllText(Path.Combine(content, "other.txt"), "other");
            var medium = new MediumSettings { Id = "C", UriPath = new Uri("http://media.example/dir/clip%20one.mp4") };
            var settings = new SettingsComplete();
            settings.Media.Add(new MModuleSettings { Content = new ContentStructureSettings<MediumSettings>(new[] { medium }.ToList()) });

            DownloadManager.Instance.DoMigration(new Uri(content), settings);

            Assert.Equal("clip", File.ReadAllText(Path.Combine(content, "media.example", "80", "dir", "clip one.mp4")));
            Assert.Empty(Directory.GetFiles(content));
        }
    }
}
