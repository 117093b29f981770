/*
 * Runs the timer-jobs program against a local SQL server, with connection strings and settings set
 * through TestSettings overrides. The tests check that the import creates its tables and, over two
 * runs, stores each row only once. They also check that a failed sign-in is logged and writes
 * nothing, that a disabled job or a missing setting stops before authenticating, and that a second
 * connection string is used when the first is absent.
 */
using System.IO;
using System.Linq;
using Meldevia365.BLL.Managers;
using Xunit;

namespace Meldevia365.Tests
{
    public class TimerJobTests
    {
        private readonly TestSettings _settings = new TestSettings();
        private readonly TestLogger _logger = new TestLogger();
        /// <summary>
        /// Its Port is read after construction to build both connection strings.
        /// </summary>
        private readonly SqlServer.SqlServer _sqlServer = new SqlServer.SqlServer(0);

        public TimerJobTests()
        {
            _settings.Overrides["ConnectionString:ApplicationInsightsDataImport"] = $"Data Source=127.0.0.1,{_sqlServer.Port};User ID=meldevia;Password=meldevia";
            // A null override makes GetConnectionString throw ConfigurationErrorsException for
            // this name.
            _settings.Overrides["ConnectionString:MeldeviaContainer"] = null;
        }

        private void RunTimerJobs()
        {
            // Every run writes to the same logger, so Lines builds up across runs within one test.
            Meldevia365.TimerJobs.Program.Run(_logger, _settings, new ConfigurationManager(_settings));
        }

        [Fact]
        public void ImportCreatesTheTablesAndMergesEveryRowOnce()
        {
            // A second run must not add rows: the counts below match what a single run would give.
            RunTimerJobs();
            RunTimerJobs();

            var requests = _sqlServer.Tables["AIRequests"];
            Assert.Equal(new[] { "itemId", "timestamp", "name", "resultCode", "duration", "itemCount" }, requests.Columns.Keys);
            Assert.Equal(4, requests.Rows.Count);
            Assert.Equal("POST /api/meldevia/search", requests.Rows[2]["name"]);
            Assert.Equal(new System.DateTime(2026, 12, 10, 9, 15, 0), requests.Rows[2]["timestamp"]);
            Assert.Equal(new[] { "itemId", "timestamp", "name", "url", "duration" }, _sqlServer.Tables["AIPageViews"].Columns.Keys);
            // Page views may repeat an itemId across rows; only three distinct ids are expected.
            Assert.Equal(3, _sqlServer.Tables["AIPageViews"].Rows.Select(row => row["itemId"]).Distinct().Count());
        }

        [Fact]
        public void AWrongPasswordIsLoggedAndWritesNothing()
        {
            _settings.Overrides["ApplicationInsightsPassword"] = "wrong";
            RunTimerJobs();
            Assert.Contains("AADSTS50126: Error validating credentials due to invalid username or password.", _logger.Lines);
            Assert.Empty(_sqlServer.Tables);
        }

        [Fact]
        public void JobReturnsBeforeSigningInWhenDisabledOrASettingIsAbsent()
        {
            string configurationFile = Path.GetTempFileName();
            // A copy of the configuration with every ">true<" changed to ">false<", which turns
            // the job off.
            File.WriteAllText(configurationFile, File.ReadAllText("MeldeviaConfiguration.xml").Replace(">true<", ">false<"));
            _settings.Overrides["MeldeviaConfigurationFile"] = configurationFile;
            RunTimerJobs();
            _settings.Overrides.Remove("MeldeviaConfigurationFile");
            // A null override makes GetAppSetting return null instead of the App.config value.
            _settings.Overrides["ApplicationInsightsUsername"] = null;
            RunTimerJobs();
            Assert.DoesNotContain("Authenticating", _logger.Lines);
            // Only one of the two runs gets far enough to log this line.
            Assert.Equal(1, _logger.Lines.Count(line => line == "All settings initialized"));
            Assert.Empty(_sqlServer.Tables);
        }

        [Fact]
        public void ImportFallsBackToTheMeldeviaContainerConnectionString()
        {
            // An Entity Framework style string; the import must take the SQL connection from its
            // inner provider connection string.
            _settings.Overrides["ConnectionString:MeldeviaContainer"] = $"metadata=res://*/Meldevia.csdl;provider=System.Data.SqlClient;provider connection string=\"Data Source=127.0.0.1,{_sqlServer.Port};User ID=meldevia;Password=meldevia\"";
            _settings.Overrides["ConnectionString:ApplicationInsightsDataImport"] = null;
            RunTimerJobs();
            Assert.Equal(4, _sqlServer.Tables["AIRequests"].Rows.Count);
        }
    }
}
