using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace DCS_Sender_WEBAPI.Tests
{
    // Runs against both stand-ins that test.sh starts; the centre serves stubs/CenterWebApi/data.
    public class SendVersionsTests
    {
        [Fact]
        public async Task SendVersions_PullsTheCentresTablesAndSynopConfig_ThenNothingMore()
        {
            var service = new ServiceTests.TestService();
            string synop = Path.GetTempFileName();
            Registry.LocalMachine.CreateSubKey(service.regAdd).SetValue("SynopConfigPathAutomatic", synop);
            service.RunOnStart();
            service.tmrPolling.Stop();

            await service.SendVersions("1");

            var db = new DataBase();
            DataRow versions = db.GetLastMetaDataForUpdating("1").Rows[0];
            Assert.Equal(new[] { "08:00", "09:00", "09:30", "10:00", "11:00", "12:00", "13:00", "14:00", "15:00" },
                new[] { "provinceseq", "regionseq", "stationseq", "parametrseq", "standardMSGTimeseq",
                    "MonthlySensorMinMaxseq", "userseq", "roleseq", "procedureseq" }
                    .Select(seq => ((DateTime)versions[seq]).ToString("HH:mm")));
            Assert.Equal(new[] { "40754", "40755" },
                db.GetStations_By_ProvinceID("1").Rows.Cast<DataRow>().Select(r => r["WMOCode"].ToString()));
            Assert.Equal(new[] { "Temperature" },
                db.GetLastSensors("40754").Rows.Cast<DataRow>().Select(r => r["SensorAliasName"].ToString()));
            Assert.Equal("SYNOP 40754\r\nMETAR OIII", File.ReadAllText(synop));
            File.Delete(synop);

            long before = new FileInfo(ServiceTests.LogPath()).Length;
            await service.SendVersions("1");
            string log = ServiceTests.LogSince(before);
            Assert.Contains("SendVersions Successfully", log);
            Assert.DoesNotContain("UpdateOrInsert", log);
        }
    }
}
