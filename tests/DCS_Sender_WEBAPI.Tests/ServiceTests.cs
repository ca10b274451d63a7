/*
 * Tests the service's start and stop logging, its timer setup and registry reads, and provides
 * helpers the other test classes use. TestService exposes the protected OnStart and OnStop so
 * tests can run the lifecycle without the service control manager. The log helpers read the day's
 * log file under c:\test and return only the text written after a recorded length, letting each
 * test check just its own lines.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace DCS_Sender_WEBAPI.Tests
{
    public class ServiceTests
    {
        internal class TestService : DCS_Sender_WEBAPI
        {
            public void RunOnStart() { OnStart(new string[0]); }
            public void RunOnStop() { OnStop(); }
        }

        internal static string LogPath()
        {
            // The name carries today's date as yyyyMMdd.
            return Path.Combine(@"c:\test\", "DCS_Sender_WEBAPI" + DateTime.Now.ToString("yyyyMMdd") + ".txt");
        }

        internal static long LogLength()
        {
            // Zero when no log exists yet, so a later LogSince returns the whole file.
            return File.Exists(LogPath()) ? new FileInfo(LogPath()).Length : 0;
        }

        internal static string LogSince(long offset)
        {
            string all = File.ReadAllText(LogPath());
            // The offset is clamped to the file's length, giving an empty string instead of an
            // exception.
            return all.Substring((int)Math.Min(offset, all.Length));
        }

        [Fact]
        public void StartLogsVersionAndUrlAndStartsTimer_StopLogsStop()
        {
            long before = LogLength();
            var service = new TestService();
            service.RunOnStart();
            // Start leaves the polling timer enabled at 60000 ms.
            Assert.True(service.tmrPolling.Enabled);
            Assert.Equal(60000, service.tmrPolling.Interval);
            service.tmrPolling.Stop();
            service.RunOnStop();

            string log = LogSince(before);
            Assert.Contains("DCS_Sender_WEBAPI Start version 21.08.21\r\n", log);
            Assert.Contains("url=http://127.0.0.1:5080/api/DCS/\r\n", log);
            Assert.Contains("DCS_Sender_WEBAPI Stop.\r\n", log);
            // The start line must come before the stop line.
            Assert.True(log.IndexOf("Start version") < log.IndexOf("Stop."));
        }

        [Fact]
        public void GetRegKey_ReadsLocalMachineValue_EmptyWhenAbsent()
        {
            var service = new DCS_Sender_WEBAPI();
            var db = new DataBase();
            Registry.LocalMachine.CreateSubKey(service.regAdd).SetValue("TestValue", "abc");

            Assert.Equal("abc", service.GetRegKey(service.regAdd, "TestValue"));
            Assert.Equal("abc", db.GetRegKey(service.regAdd, "TestValue"));
            // A missing value and a missing key both give an empty string, from either class.
            Assert.Equal("", service.GetRegKey(service.regAdd, "MissingValue"));
            Assert.Equal("", db.GetRegKey(service.regAdd + @"\Missing", "TestValue"));
        }
    }
}
