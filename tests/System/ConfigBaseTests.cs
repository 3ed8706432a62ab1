/*
 * Tests the JSON settings lifecycle of ConfigBase. Covered are defaults written on first Init,
 * loading a saved file and reloading after a change on disk. A file that does not parse is kept as
 * a backup, and a file that cannot be read at the moment is left alone. The last test checks what
 * a second thread gets from Instance while the first load is still running. Each test instance
 * points the static TestSettings.Folder at its own temporary folder in the constructor and deletes
 * it in Dispose. SlowSettings shares that folder and pauses its first load from inside a property
 * setter.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Alnotor.Core;
using Xunit;

namespace Backend.Tests.Core
{
    public class TestSettings : ConfigBase<TestSettings>
    {
        /// <summary>
        /// Static and read by Path, so it must be set before Init; the test class constructor sets
        /// it.
        /// </summary>
        public static string Folder;

        public override string AppName => "BackendTests";

        /// <summary>
        /// The tests expect this to resolve to TestSettings.json inside Folder.
        /// </summary>
        public override string Path => System.IO.Path.Combine(Folder, SettingsFileName + ".json");

        public string Name { get; set; } = "default";

        public int Port { get; set; } = 10101;
    }

    /// <summary>Settings whose first set of Name, while the file loads, waits a little.</summary>
    public class SlowSettings : ConfigBase<SlowSettings>
    {
        /// <summary>
        /// Set at the first Name assignment, which tells the test that loading has begun.
        /// </summary>
        public static readonly ManualResetEventSlim Loading = new ManualResetEventSlim();

        public override string AppName => "BackendTests";

        /// <summary>
        /// Shares the folder of TestSettings, so it relies on the same constructor having run.
        /// </summary>
        public override string Path => System.IO.Path.Combine(TestSettings.Folder, SettingsFileName + ".json");

        string _name = "default";
        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                // Only the first assignment sleeps for 300 ms, holding that load open while
                // another thread asks for Instance.
                if (!Loading.IsSet)
                {
                    Loading.Set();
                    Thread.Sleep(300);
                }
            }
        }
    }

    public class ConfigBaseTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per test instance keeps each test's files apart.
        /// </summary>
        readonly string _folder = Path.Combine(Path.GetTempPath(), "cfg-" + Guid.NewGuid().ToString("N"));
        string SettingsFile => Path.Combine(_folder, "TestSettings.json");

        public ConfigBaseTests()
        {
            TestSettings.Folder = _folder;
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Init reads the file at Path or writes one with the current values.
        /// </summary>
        static TestSettings Load()
        {
            var settings = new TestSettings();
            settings.Init();
            return settings;
        }

        [Fact]
        public void WritesDefaultsWhenNoFileExists()
        {
            var settings = Load();

            Assert.Equal("default", settings.Name);
            // Defaults are written as indented JSON, and AppName is not serialized.
            Assert.Contains("\"Port\": 10101", File.ReadAllText(SettingsFile));
            Assert.DoesNotContain("AppName", File.ReadAllText(SettingsFile));
        }

        [Fact]
        public void LoadsSavedFile()
        {
            var saved = Load();
            saved.Name = "saved";
            saved.Port = 8080;
            saved.Save();

            var settings = Load();

            Assert.Equal("saved", settings.Name);
            Assert.Equal(8080, settings.Port);
        }

        [Fact]
        public void ReloadsWhenFileChangesOnDisk()
        {
            var settings = Load();
            var reloaded = new ManualResetEventSlim();
            settings.Reloaded += (s, e) => reloaded.Set();
            settings.AutoReload = true;

            File.WriteAllText(SettingsFile, "{\"Name\":\"changed\",\"Port\":9090}");
            // Moves the write time a minute ahead so the file is clearly newer than at the first
            // load.
            File.SetLastWriteTimeUtc(SettingsFile, DateTime.UtcNow.AddMinutes(1));

            // Waits up to ten seconds for the Reloaded event.
            Assert.True(reloaded.Wait(TimeSpan.FromSeconds(10)));
            Assert.True(settings.AutoReload);
            Assert.Equal("Alnotor", settings.Company);
            settings.AutoReload = false;
            Assert.Equal("changed", settings.Name);
            Assert.Equal(9090, settings.Port);
        }

        [Fact]
        public void KeepsBackupOfFileThatDoesNotParse()
        {
            Directory.CreateDirectory(_folder);
            // Unparsable content: the expected result is defaults in memory, the old text in
            // TestSettings.bak, and the file rewritten.
            File.WriteAllText(SettingsFile, "{ not json");

            var settings = Load();

            Assert.Equal("default", settings.Name);
            Assert.Equal("{ not json", File.ReadAllText(Path.Combine(_folder, "TestSettings.bak")));
            Assert.Contains("\"Name\": \"default\"", File.ReadAllText(SettingsFile));
        }

        [Fact]
        public void KeepsFileThatCannotBeReadNow()
        {
            var saved = Load();
            saved.Name = "saved";
            saved.Save();

            var settings = new TestSettings();
            // The open stream shares only write access, so Init cannot open the file to read it.
            using (new FileStream(SettingsFile, FileMode.Open, FileAccess.Read, FileShare.Write))
                settings.Init();

            // Defaults are used in memory, while the saved file on disk must stay as it was.
            Assert.Equal("default", settings.Name);
            Assert.Contains("\"Name\": \"saved\"", File.ReadAllText(SettingsFile));
        }

        [Fact]
        public void InstanceIsSharedOnlyOnceLoaded()
        {
            Directory.CreateDirectory(_folder);
            File.WriteAllText(Path.Combine(_folder, "SlowSettings.json"), "{\"Name\":\"saved\"}");

            // The first Instance request runs on another thread and pauses inside the Name setter
            // during its load.
            var first = Task.Run(() => SlowSettings.Instance);
            Assert.True(SlowSettings.Loading.Wait(TimeSpan.FromSeconds(10)));
            // Asked while the first load is paused; the saved Name is expected.
            var name = SlowSettings.Instance.Name;
            first.Result.AutoReload = false;

            Assert.Equal("saved", name);
        }
    }
}
