/*
 * Runs one full sync through the service's polling timer: on its first tick the service asks the
 * centre which tables are newer, writes those rows into the database, and writes the Synop config
 * file whose path it reads from the registry. The test waits on the log for the sync's result,
 * then checks the stored versions, stations, sensors and file. A direct SendVersions call at the
 * end shows a second sync finds nothing to update.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace DCS_Sender_WEBAPI.Tests
{
    // Runs against both stand-ins that test.sh starts; the centre serves stubs/CenterWebApi/data.
    public class SendVersionsTests
    {
        [Fact]
        public async Task Tick_PullsTheCentresTablesAndSynopConfig_ThenNothingMore()
        {
            var service = new ServiceTests.TestService();
            string synop = Path.GetTempFileName();
            // The service reads the Synop config path from this registry value; a temporary file
            // keeps the write away from real paths.
            Registry.LocalMachine.CreateSubKey(service.regAdd).SetValue("SynopConfigPathAutomatic", synop);
            // The timer's threads start in the machine's culture, here one with a decimal comma.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("fr-FR");
            string log = "";
            try
            {
                service.RunOnStart();
                // Offset taken after start, so only timer output is read.
                long start = ServiceTests.LogLength();
                // A short interval makes the first tick come quickly.
                service.tmrPolling.Interval = 100;
                // Polls at most 600 times every 50 ms, about 30 seconds, until a sync has logged
                // success or an error and the timer is enabled again.
                for (int i = 0; i < 600 && !((log.Contains("result.StatusCode") || log.Contains("SendVersions err"))
                    && service.tmrPolling.Enabled); i++)
                {
                    await Task.Delay(50);
                    log = ServiceTests.LogSince(start);
                }
                service.tmrPolling.Interval = 60000;
                service.tmrPolling.Stop();
            }
            finally
            {
                // Null returns new threads to the runtime's default culture.
                CultureInfo.DefaultThreadCurrentCulture = null;
            }
            Assert.DoesNotContain("SendVersions err", log);
            Assert.Contains("result.StatusCode", log);
            // No tick starts while the first sync runs.
            Assert.Single(Regex.Matches(log.Substring(0, log.IndexOf("result.StatusCode")), "tmrPolling_Tick"));

            var db = new DataBase();
            // One version per table, checked by time of day only and listed in the order of the
            // centre's answer.
            DataRow versions = db.GetLastMetaDataForUpdating("1").Rows[0];
            Assert.Equal(new[] { "08:00", "09:00", "09:30", "10:00", "11:00", "12:00", "13:00", "14:00", "15:00" },
                new[] { "provinceseq", "regionseq", "stationseq", "parametrseq", "standardMSGTimeseq",
                    "MonthlySensorMinMaxseq", "userseq", "roleseq", "procedureseq" }
                    .Select(seq => ((DateTime)versions[seq]).ToString("HH:mm")));
            Assert.Equal(new[] { "40754", "40755" },
                db.GetStations_By_ProvinceID("1").Rows.Cast<DataRow>().Select(r => r["WMOCode"].ToString()));
            Assert.Equal(new[] { "Temperature" },
                db.GetLastSensors("40754").Rows.Cast<DataRow>().Select(r => r["SensorAliasName"].ToString()));
            // The file holds the pulled Synop config, lines joined with CRLF.
            Assert.Equal("SYNOP: 40754 Northern\r\nMETAR: OIII", File.ReadAllText(synop));
            File.Delete(synop);

            long before = ServiceTests.LogLength();
            // Every table is now current, so no UpdateOrInsert call is logged.
            await service.SendVersions("1");
            log = ServiceTests.LogSince(before);
            Assert.Contains("SendVersions Successfully", log);
            Assert.DoesNotContain("UpdateOrInsert", log);
        }
    }
}
