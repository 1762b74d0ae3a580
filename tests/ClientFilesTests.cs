using System;
using System.IO;
using Kiwi.Client.Client;
using Xunit;

namespace Kiwi.Client.Tests
{
    public class ClientFilesTests
    {
        public ClientFilesTests()
        {
            TestSupport.UseMemoryLogger();
        }

        [Fact]
        public void MarkModuleToDelete_WritesMarkerOnlyForExistingModuleFolder()
        {
            var modules = TestSupport.NewTempDir();
            Directory.CreateDirectory(Path.Combine(modules, "Reports"));

            ModuleFileController.Instance.MarkModuleToDelete(new Uri(modules), "Reports");
            ModuleFileController.Instance.MarkModuleToDelete(new Uri(modules), "Missing");

            Assert.True(File.Exists(Path.Combine(modules, "Reports.delete")));
            Assert.False(File.Exists(Path.Combine(modules, "Missing.delete")));
        }

        [Fact]
        public void DeleteMarkedModules_MovesFolderOutAndSecondDeletionGetsTimeStampedFolder()
        {
            var modules = TestSupport.NewTempDir();
            var deleted = Path.Combine(TestSupport.NewTempDir(), "deleted");

            for (var i = 0; i < 2; i++)
            {
                Directory.CreateDirectory(Path.Combine(modules, "Reports"));
                File.WriteAllText(Path.Combine(modules, "Reports", "a.dll"), "v" + i);
                ModuleFileController.Instance.MarkModuleToDelete(new Uri(modules), "Reports");
                ModuleFileController.Instance.DeleteMarkedModules(new Uri(modules), new Uri(deleted));
            }

            Assert.False(Directory.Exists(Path.Combine(modules, "Reports")));
            Assert.False(File.Exists(Path.Combine(modules, "Reports.delete")));
            Assert.Equal("v0", File.ReadAllText(Path.Combine(deleted, "Reports", "a.dll")));
            Assert.Single(Directory.GetDirectories(deleted, "Reports_*"));
        }

        [Fact]
        public void MoveNewUpdates_ReplacesFileOfSameName()
        {
            var updates = TestSupport.NewTempDir();
            var modules = TestSupport.NewTempDir();
            File.WriteAllText(Path.Combine(modules, "M_1.dll"), "old");
            File.WriteAllText(Path.Combine(updates, "M_1.dll"), "new");

            ModuleFileController.Instance.MoveNewUpdates(new Uri(updates), new Uri(modules));

            Assert.Equal("new", File.ReadAllText(Path.Combine(modules, "M_1.dll")));
            Assert.Empty(Directory.GetFiles(updates));
        }

        [Fact]
        public void UriToPathMapper_MapsHostPortAndUnescapedPathWithIndexForFolder()
        {
            var mapper = new UriToPathMapper("/base");

            var path = mapper.UriToPath(new Uri("http://host:8080/a%20b/c/"));

            Assert.Equal(Path.Combine("/base", "host", "8080", "a b", "c", "index"), path);
            Assert.Null(mapper.UriToPath(null));
        }
    }
}
