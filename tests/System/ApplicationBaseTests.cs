/*
 * Checks the folder layout, singleton and log file that ApplicationBase builds from an
 * application's AppName, using a minimal TestApplication. It also checks that a ConfigBase bound
 * to that application takes its AppName from it.
 */
using System;
using System.IO;
using Alnotor.Core;
using Xunit;

namespace Backend.Tests.Core
{
    /// <summary>
    /// Supplies only name and version; all paths asserted below derive from AppName under
    /// CommonApplicationData.
    /// </summary>
    public class TestApplication : ApplicationBase<TestApplication>
    {
        public override string AppName => "BackendTestsApp";

        public override string Version => "1.0";
    }

    public class ApplicationBaseTests
    {
        [Fact]
        public void GivesDataLogsAndAppFoldersAndLogFile()
        {
            var app = TestApplication.Instance;
            var common = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Alnotor");

            Assert.Same(app, TestApplication.Instance);
            Assert.Equal(common, app.CompanyDataFolder);
            Assert.Equal(Path.Combine(common, "Logs"), app.LogsFolder);
            Assert.Equal(Path.Combine(common, "BackendTestsApp"), app.AppDataFolder);
            // Reading AppDataFolder is expected to leave the folder created.
            Assert.True(Directory.Exists(app.AppDataFolder));
            Assert.Equal(Path.Combine(common, "Logs", "Log_BackendTestsApp.log"), app.LogFile);

            // Both the header text and the exception message must reach the log file.
            app.Log.Write("header", new InvalidOperationException("boom"));
            var lines = File.ReadAllText(app.LogFile);
            Assert.Contains("header", lines);
            Assert.Contains("boom", lines);
        }

        [Fact]
        public void ConfigOfApplicationTakesItsAppName()
        {
            Assert.Equal("BackendTestsApp", new AppSettings().AppName);
        }

        /// <summary>
        /// Exists only to bind ConfigBase to TestApplication.
        /// </summary>
        public class AppSettings : ConfigBase<AppSettings, TestApplication>
        {
        }
    }
}
