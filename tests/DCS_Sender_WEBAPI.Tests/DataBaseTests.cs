/*
 * Exercises DataBase reads and writes against a live ICSDB database: sampling inserts and reads
 * per station, sensor joins, provinces, regions and stations, and report send status. Each test
 * writes under its own WMO codes so results don't depend on other tests, except the reports for
 * 40700, which must already be in the database. Samplings builds the input table the insert method
 * takes, and Column flattens one result column to strings for comparison. One test rewrites the
 * process-wide ICSDB setting, so tests must not run in parallel.
 */
using System;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

// The tests share one database and one log file.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DCS_Sender_WEBAPI.Tests
{
    // Runs against the SQL Server stand-in that test.sh starts, on the ICSDB schema.
    public class DataBaseTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own DataBase.
        /// </summary>
        readonly DataBase db = new DataBase();

        /// <summary>
        /// Column order matches each row array: time, value, sensor join ID; Columns.Add without a
        /// type makes every column a string.
        /// </summary>
        static DataTable Samplings(params string[][] rows)
        {
            var table = new DataTable();
            table.Columns.Add("SampleDateTime");
            table.Columns.Add("SensorValue");
            table.Columns.Add("FK_JoinSensorType_LoggerModuleID");
            foreach (var row in rows)
                table.Rows.Add(row);
            return table;
        }

        static string[] Column(DataTable table, string name)
        {
            // Values come back in row order, so assertions check ordering too; a DBNull cell
            // becomes an empty string.
            return table.Rows.Cast<DataRow>().Select(r => r[name].ToString()).ToArray();
        }

        [Fact]
        public async Task Samplings_RepeatedRowUpdatesValue_ReadBackWithLatestTime()
        {
            // Two new rows for station 40710, so the result counts the rows inserted.
            Assert.Equal(2, await db.insert_into_tblSamplings(Samplings(
                new[] { "2026-12-10 08:00:00", "3.5", "1" },
                new[] { "2026-12-10 08:10:00", "4.5", "1" }), "40710"));
            // Same time and sensor as the first row with a new value: it counts as one row, and
            // the read below shows the value replaced, not duplicated.
            Assert.Equal(1, await db.insert_into_tblSamplings(Samplings(
                new[] { "2026-12-10 08:00:00", "7.25", "1" }), "40710"));

            // Rows come back oldest first: 08:00 now holds 7.25, then 08:10 holds 4.5.
            DataTable read = db.usp_tblSamplings_DateTime_web("40710", "2026-12-10T00:00:00Z");
            Assert.Equal(new[] { "7.25", "4.5" }, Column(read, "Value"));
            // The last log time is the newest sample, 08:10, as a UTC ISO string ending in Z.
            Assert.Equal("2026-12-10T08:10:00Z", await db.GetLastLogDateTime("40710"));
        }

        [Fact]
        public async Task Samplings_RowsWithoutValueSkipped_RefusedRowFails_NoDatabaseFails_EmptyStationGivesNull()
        {
            // The row with an empty SensorValue is skipped, so only one row counts.
            Assert.Equal(1, await db.insert_into_tblSamplings(Samplings(
                new[] { "2026-12-10 09:00:00", "", "1" },
                new[] { "2026-12-10 09:10:00", "1.5", "1" }), "40711"));
            Assert.Equal(new[] { "1.5" }, Column(db.usp_tblSamplings_DateTime_web("40711", "2026-12-10T00:00:00Z"), "Value"));
            // A start time after the last sample (09:10 is before 09:30) gives null, not an empty
            // table.
            Assert.Null(db.usp_tblSamplings_DateTime_web("40711", "2026-12-10T09:30:00Z"));

            // A sensor join ID that is not a number makes the insert fail with -1.
            Assert.Equal(-1, await db.insert_into_tblSamplings(Samplings(
                new[] { "2026-12-10 09:00:00", "2.5", "not a sensor" }), "40711"));
            // A station with no samplings has no last log time.
            Assert.Null(await db.GetLastLogDateTime("40799"));

            // The generated Settings class is internal, so its Default instance is reached by
            // reflection; changing its ICSDB value changes the connection DataBase opens.
            var settings = (ApplicationSettingsBase)typeof(DataBase).Assembly
                .GetType("DCS_Sender_WEBAPI.Properties.Settings").GetProperty("Default").GetValue(null);
            string icsdb = (string)settings["ICSDB"];
            // Only log text written after this length is searched below.
            long before = ServiceTests.LogLength();
            // Port 1 with a one-second connect timeout makes the connection fail quickly.
            settings["ICSDB"] = icsdb.Replace("127.0.0.1,1433", "127.0.0.1,1") + ";Connect Timeout=1";
            try
            {
                // An unreachable database gives -3, distinct from the -1 of a refused row.
                Assert.Equal(-3, await db.insert_into_tblSamplings(Samplings(
                    new[] { "2026-12-10 09:20:00", "2.5", "1" }, new[] { "2026-12-10 09:30:00", "2.5", "1" },
                    new[] { "2026-12-10 09:40:00", "2.5", "1" }), "40711"));
            }
            finally
            {
                // The settings object is shared by the whole process, so the real connection is
                // put back even when the assertion fails.
                settings["ICSDB"] = icsdb;
            }
            // The failure is logged under the stored procedure's name.
            Assert.Contains("usp_tblSamplings_Insert_For_Center", ServiceTests.LogSince(before));
        }

        [Fact]
        public void Sensors_OfStation_WithAndWithoutNA()
        {
            // Each call returns 0 on success; sensor 1 is written twice for the station, first
            // with unit F.
            Assert.Equal(0, db.UpdateOrInsertJoin("1", "Temperature", "40720", "F", "2026-12-10T08:00:00", "2", "GPRS"));
            // An NA sensor with the string "null" as its date.
            Assert.Equal(0, db.UpdateOrInsertJoin("2", "NA", "40720", "-", "null", "2", "GPRS"));
            // The second write of sensor 1 updates it in place, changing the unit to C.
            Assert.Equal(0, db.UpdateOrInsertJoin("1", "Temperature", "40720", "C", "2026-12-10T09:00:00", "2", "GPRS"));

            DataTable sensors = db.GetSensors("40720");
            // Both sensors come back, NA included, with sensor 1 showing the updated unit.
            Assert.Equal(new[] { "Temperature", "NA" }, Column(sensors, "SensorAliasName"));
            Assert.Equal(new[] { "C", "-" }, Column(sensors, "Unit"));
            // Every join row has a positive ID.
            Assert.All(Column(sensors, "FK_JoinSensorType_LoggerModuleID"), id => Assert.True(int.Parse(id) > 0));
            // GetLastSensors leaves out the NA sensor.
            Assert.Equal(new[] { "Temperature" }, Column(db.GetLastSensors("40720"), "SensorAliasName"));
            // An unknown station gives null rather than an empty table.
            Assert.Null(db.GetSensors("40799"));
        }

        [Fact]
        public void Stations_ByWMOCode_AndOfProvince()
        {
            // Province2 gets ID 2; Region2 belongs to it, while Region3 names Province3, which
            // this test does not write.
            Assert.Equal(0, db.UpdateOrInsertProvince("Province2", "P2", 2, "10.0.0.2", "Comments2", "2026-12-10T08:00:00"));
            Assert.Equal(0, db.UpdateOrInsertRegion("Region2", "2026-12-10T08:00:00", "2", "Province2"));
            Assert.Equal(0, db.UpdateOrInsertRegion("Region3", "2026-12-10T08:00:00", "3", "Province3"));
            // 40730 goes to Region2 and 40731 to Region3, so only 40730 belongs to province 2.
            foreach (var (wmo, region) in new[] { ("40730", "Region2"), ("40731", "Region3") })
                Assert.Equal(0, db.UpdateOrInsertStation("12", wmo, "OIII", "Station" + wmo, "pw", "51.3", "35.6", "1190",
                    "10.0.0.30", "5000", region, "1", "Synop", "True", "Mehrabad", "A", "OK", "CR1000", "Campbell", "null",
                    "2026-12-10T08:00:00"));

            Assert.Equal("Station40730", db.GettblStations_ByWMOCode_Versions("40730").Rows[0]["StationName"]);
            // The web lookup adds the station's region name.
            Assert.Equal("Region2", db.GettblStations_ByWMOCode_ForWeb("40730").Rows[0]["RegionName"]);
            // Province 2 lists only 40730.
            Assert.Equal(new[] { "40730" }, Column(db.GetStations_By_ProvinceID("2"), "WMOCode"));
            Assert.Contains("Comments2", Column(db.GetProvince(), "Comments"));
            Assert.Null(db.GettblStations_ByWMOCode_ForWeb("40799"));
        }

        [Fact]
        public void Reports_OfLastDaysNotSent_OKMarksSent()
        {
            // Two unsent reports for 40700 are listed, the METAR first.
            DataTable reports = db.GettblReports_ByWMOCode("40700");
            Assert.Equal(new[] { "METAR OIII 100300Z", "AAXX 10061 40700" }, Column(reports, "Report"));
            // IDs are parsed as decimal, the type the update method takes.
            var ids = Column(reports, "ReportID").Select(decimal.Parse).ToArray();

            // Each update affects one row: ERROR leaves the report in the unsent list.
            Assert.Equal(1, db.tblReports_Update_Sendingtoswitch_web(ids[0], "ERROR"));
            Assert.Equal(1, db.tblReports_Update_Sendingtoswitch_web(ids[1], "OK"));
            // Only the report marked OK has dropped out of the list.
            Assert.Equal(new[] { "METAR OIII 100300Z" }, Column(db.GettblReports_ByWMOCode("40700"), "Report"));
        }
    }
}
