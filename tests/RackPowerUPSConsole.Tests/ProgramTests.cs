/*
 * Each test prepares the VirtualUps folder (a config file, an empty sqlite3.dll or index.html),
 * starts the program with typed input and arguments, and checks its printed text, config file,
 * SQLite database or HTTP answers. Readings come from the simulated UPS, at its healthy defaults
 * except where a test sets them.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace RackPowerUPSConsole.Tests
{
    // The built program as a user runs it, in a fresh working folder, against the stand-in UPS.
    public class ProgramTests
    {
        [Fact]
        public void ConnectsFromConfigAndShowsLiveStatus()
        {
            using VirtualUps ups = new VirtualUps(true, "Model=Rack Test 1", "MainVoltage=231.4");
            File.WriteAllText(Path.Combine(ups.Folder, "config.txt"), $"0.33|0|{ups.Port}|9600");
            var output = ups.RunProgram("");
            // Version 1.4.2 is the simulator's default, as this test sets only Model and
            // MainVoltage.
            VirtualUps.WaitFor(output, "Model: Rack Test 1, Version: 1.4.2");
            VirtualUps.WaitFor(output, "  Main Voltage 1     :    231.4 V");
        }

        [Fact]
        public void FirstPollAddsWattsToTotalAndSavesConfig()
        {
            using VirtualUps ups = new VirtualUps(true, "Watts=1234");
            string config = Path.Combine(ups.Folder, "config.txt");
            File.WriteAllText(config, $"0.5|100|{ups.Port}|9600");
            ups.RunProgram("");
            // Polls for up to 5 s until the second field changes; the expected 1334 is the
            // starting 100 plus the simulator's 1234 Watts.
            for (int i = 0; i < 100 && File.ReadAllText(config).StartsWith("0.5|100|"); i++)
                Thread.Sleep(50);
            Assert.Equal($"0.5|1334|{ups.Port}|9600", File.ReadAllText(config));
        }

        [Fact]
        public void LogsEachSampleToSqliteWhenSqlite3DllIsPresent()
        {
            using VirtualUps ups = new VirtualUps(true, "BatteryCurrent=-3.5", "StatusFlags=2");
            // Written empty: the test expects its mere presence to turn on SQLite logging.
            File.WriteAllText(Path.Combine(ups.Folder, "sqlite3.dll"), "");
            var output = ups.RunProgram("", ups.Port, "9600");
            VirtualUps.WaitFor(output, "=== SQLite Enabled ===");
            VirtualUps.WaitFor(output, "Totals:");
            using SQLiteConnection db = new SQLiteConnection($"Data Source={Path.Combine(ups.Folder, "RackPowerUPS.db")}");
            db.Open();
            using var read = new SQLiteCommand("SELECT Model, BatteryCurrent, Watts, CurrentOutputStatus, IsRecCanFail, IsInvIoCanFail FROM UpsLogs", db).ExecuteReader();
            Assert.True(read.Read());
            // Model and 810 Watts are simulator defaults; StatusFlags 2 is the RecCanFail bit, so
            // IsRecCanFail is stored as 1 and IsInvIoCanFail as 0, and output status 1 is stored
            // by name.
            Assert.Equal(("RackPower RP3000", -3.5, 810L, "Inverter", 1L, 0L),
                (read.GetString(0), read.GetDouble(1), read.GetInt64(2), read.GetString(3), read.GetInt64(4), read.GetInt64(5)));
        }

        [Fact]
        public void CorruptedConfigIsResetAndBaudMenuAsksAgain()
        {
            using VirtualUps ups = new VirtualUps(true);
            File.WriteAllText(Path.Combine(ups.Folder, "config.txt"), "abc|def");
            // Typed 7 is expected to be refused by the baud menu, then 1 to pick 9600.
            var output = ups.RunProgram("7\n1\n", ups.Port);
            VirtualUps.WaitFor(output, "[WARN] Config corrupted. Resetting.");
            VirtualUps.WaitFor(output, "Invalid selection. Enter a valid baud rate number: ");
            VirtualUps.WaitFor(output, "Selected Baud Rate: 9600");
            VirtualUps.WaitFor(output, "Model: RackPower RP3000");
        }

        [Fact]
        public async Task WebApiServesValuesBannersAndIndex()
        {
            using VirtualUps ups = new VirtualUps(true, "MainVoltage=229.7");
            File.Copy(Path.Combine(VirtualUps.Bin, "index.html"), Path.Combine(ups.Folder, "index.html"));
            VirtualUps.WaitFor(ups.RunProgram("", ups.Port, "9600"), "Starting HTTP server on :8000");
            using HttpClient http = new HttpClient { BaseAddress = new Uri("http://localhost:8000") };
            string value = null;
            // Retries for up to about 5 s while the server is not yet accepting connections.
            for (int i = 0; i < 50 && value == null; i++)
            {
                try { value = await http.GetStringAsync("/MainVoltage"); }
                catch (HttpRequestException) { await Task.Delay(100); }
            }
            Assert.Equal("229.7", value);
            byte[] png = await http.GetByteArrayAsync("/size=32/color=ff0000/Watts.png");
            // Every PNG file starts with byte 0x89 followed by the letters PNG.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
            Assert.Contains("/size=32/color=ff0000/", await http.GetStringAsync("/"));
            HttpResponseMessage unknown = await http.GetAsync("/NoSuchField");
            Assert.Equal((HttpStatusCode.OK, ""), (unknown.StatusCode, await unknown.Content.ReadAsStringAsync()));

            ups.StandIn.Kill(); // a serial timeout answers 500, and the server goes on
            // Waits past the client's one-second cache so the next request needs a fresh serial
            // read, which now meets silence and times out.
            await Task.Delay(1100);
            HttpResponseMessage failed = await http.GetAsync("/MainVoltage");
            Assert.Equal(HttpStatusCode.InternalServerError, failed.StatusCode);
            Assert.Contains("timed out", await failed.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/")).StatusCode);
        }
    }
}
