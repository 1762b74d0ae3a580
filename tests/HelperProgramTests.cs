using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using Kiwi.Client.Client;
using Kiwi.Client.Configuration.Confman;
using Kiwi.Client.Modern;
using Kiwi.Client.Modern.Model.Applications;
using Xunit;

namespace Kiwi.Client.Tests
{
    /// <summary>
    /// The helper programs, each started as its own process under mono from a fresh install
    /// folder (a copy of the program's folder) with its own data root.
    /// </summary>
    public class HelperProgramTests
    {
        private readonly string _install = TestSupport.NewTempDir();
        private readonly string _dataRoot = TestSupport.NewTempDir();

        public HelperProgramTests()
        {
            // CodeBase, not Location: the test runner reads the program from a shadow copy of it alone.
            var programDir = Path.GetDirectoryName(new Uri(typeof(Program).Assembly.CodeBase).LocalPath);
            foreach (var file in Directory.GetFiles(programDir))
                File.Copy(file, Path.Combine(_install, Path.GetFileName(file)));
        }

        private string LogText()
        {
            var log = Path.Combine(_dataRoot, "Logs", DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
            if (!File.Exists(log))
                return "";
            using (var stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                return new StreamReader(stream).ReadToEnd();
        }

        private Process StartHelper(string arguments)
        {
            var mono = Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator)
                .Select(dir => Path.Combine(dir, "mono")).First(File.Exists);
            var info = new ProcessStartInfo(mono, "\"" + Path.Combine(_install, "Kiwi.Client.exe") + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.EnvironmentVariables[PathDirectory.DATA_ROOT_VARIABLE] = _dataRoot;
            var process = Process.Start(info);
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        private int RunHelper(string arguments)
        {
            using (var process = StartHelper(arguments))
            {
                Assert.True(process.WaitForExit(60000));
                return process.ExitCode & 0xFF; // exit codes are bytes here
            }
        }

        [Fact]
        public void GlobalHooks_LoadsAdministrativeToolsAndEndsWithZeroWhenPipeCloses()
        {
            var name = "kiwi-test-" + Guid.NewGuid().ToString("N");
            using (var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            using (var process = StartHelper("--app=GlobalHooksApplication --pipe=" + name))
            {
                Assert.True(server.WaitForConnectionAsync().Wait(60000));
                Assert.True(TestSupport.WaitFor(() => LogText().Contains("AdministrativeTools: Init (id=KiwiClient_AdministrativeTools, nastaveni: {Type=GlobalHooks})"), 60));
                Assert.False(process.HasExited);

                server.Dispose();

                Assert.True(process.WaitForExit(60000));
                Assert.Equal(0, process.ExitCode);
            }

            var log = LogText();
            Assert.Contains("GlobalHooksApplication starting.", log);
            Assert.Contains("GlobalHooksApplication args: --app=GlobalHooksApplication --pipe=", log);
            Assert.Contains("AdministrativeTools: Unload", log);
            Assert.Contains("GlobalHooksApplication exiting with exit code = 0.", log);
            Assert.DoesNotContain("Unable to find parent process", log);
            Assert.DoesNotContain("Parent process has died", log);
            Assert.True(File.Exists(Path.Combine(_install, SettingsManager.BASIC_SETTINGS_FILE_NAME)));
        }

        [Fact]
        public void HelpersExitWithTheirCodes_NoPipeMinusFive_XiliumTheEnginesCode()
        {
            Assert.Equal(-5 & 0xFF, RunHelper("--app=GlobalHooksApplication"));
            Assert.Equal(0, RunHelper("--app=XiliumDedicatedApplication --type=renderer"));
            Assert.Equal(-1 & 0xFF, RunHelper("--app=XiliumDedicatedApplication"));
        }

        /// <summary>
        /// Nothing in the helper's own process calls SendMessage, so the helper runs here, in the
        /// test's process, as Program.Main runs it.
        /// </summary>
        [Fact]
        public void GlobalHooks_SendMessageArrivesAtParent()
        {
            PathDirectory.DataRoot = _dataRoot;
            var installDir = SettingsManager.Instance.InstallDirPath;
            SettingsManager.Instance.InstallDirPath = _install;
            var name = "kiwi-test-" + Guid.NewGuid().ToString("N");
            var app = new GlobalHooksApplication();
            var exitCode = 1;
            using (var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                var helper = new Thread(() => exitCode = app.Run(new[] { "--app=GlobalHooksApplication", "--pipe=" + name }));
                helper.Start();
                Assert.True(server.WaitForConnectionAsync().Wait(60000));
                Assert.True(TestSupport.WaitFor(() =>
                {
                    try { app.SendMessage("hello parent"); return true; }
                    catch (NullReferenceException) { return false; } // the pipe is not kept yet
                }));

                Assert.Equal("hello parent", new StreamReader(server).ReadLine());

                server.Dispose();
                Assert.True(helper.Join(60000));
            }
            SettingsManager.Instance.InstallDirPath = installDir;
            Assert.Equal(0, exitCode);
        }
    }
}
