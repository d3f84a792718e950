/*
 * Runs a console monitor for a RackPower UPS that reads settings, connects over a serial port and
 * redraws a status screen once per second. LoadConfig runs first, so a port and baud rate saved in
 * the config file take priority over command-line arguments and the interactive menus. Each timer
 * tick reads the client's properties, adds the current wattage to the running TotalWatts,
 * optionally logs a row to SQLite, redraws fixed screen rows and rewrites the config file. That
 * rewrite carries the energy total into the next run.
 */
using RackPowerUPS;
using System;
using System.Data.SQLite;
using System.IO;
using System.IO.Ports;
using System.Timers;

namespace RackPowerUPSConsole
{
    partial class Program
    {
        /// <summary>
        /// Port name read from the fourth-to-last config field; it stays null unless the config
        /// file holds four or more fields, and SaveConfig writes the long format only when it is
        /// set.
        /// </summary>
        private static string COM;
        private static Timer _statusTimer;

        static void Main(string[] args)
        {
            try
            {
                // Registered before anything else runs, so any assembly that later fails to load
                // normally is routed through OnResolveAssembly.
                AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;
                LoadConfig();

                // Database logging depends only on whether sqlite3.dll is present in the working
                // directory.
                Log2Database = File.Exists("sqlite3.dll");
                if (Log2Database)
                {
                    InitializeDatabase();
                }

                Console.WriteLine("=== RackPower UPS ===");
                Console.Title = "RackPower-UPS";

                string port = GetPortFromArgsOrUser(args);
                int baud = GetBaudFromArgsOrUser(args);

                Console.WriteLine("Selected Port: " + port);
                Console.WriteLine($"Selected Baud Rate: {baud}");

                using (var ups = new RackPowerUpsClient(port, baud))
                {
                    ups.Open();
                    Console.WriteLine("Model: " + ups.Model + ", Version: " + ups.Version);
                    // With AutoReset set, a System.Timers.Timer raises Elapsed on a thread-pool
                    // thread every second while Main blocks on ReadLine.
                    _statusTimer = new Timer(interval: 1000); // 1000 ms = 1 second
                    _statusTimer.Elapsed += (sender, e) =>
                    {
                        try
                        {
                            // Polling is skipped while the client's serial port is closed, so a
                            // tick then neither redraws nor saves.
                            if (ups._serialPort.IsOpen)
                            {
                                PrintStatus(ups);
                                // Saving on every tick keeps the stored TotalWatts at most about
                                // one second behind the live total.
                                SaveConfig();
                            }
                        }
                        catch (TimeoutException ex)
                        {
                            // The timeout is reported and the timer keeps running, so the next
                            // tick simply tries again.
                            Console.WriteLine("[WARN] Serial timeout: " + ex.Message);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"[ERROR] {ex}");
                        }
                    };
                    _statusTimer.AutoReset = true;
                    _statusTimer.Start();
                    Console.WriteLine("Polling UPS Info....\nType exit to quit");
                    // Any line of input ends the using block and disposes the client; only "exit"
                    // also stops and disposes the timer first.
                    if (Console.ReadLine() == "exit")
                    {
                        _statusTimer.Stop();
                        _statusTimer.Dispose();
                    }

                }
            }
            catch (Exception ex)
            {
                // Failures during setup, such as no serial ports being found, land here instead of
                // ending the process silently.
                Console.WriteLine("Fatal error: " + ex);
            }
            Console.WriteLine("Press any key to close");
            Console.ReadKey();
        }


        static void LoadConfig()
        {
            if (!File.Exists(_configFile))
            {
                // On a first run the file gets only the two-field form, for example "0.33|0", and
                // the in-memory defaults stay unchanged.
                File.WriteAllText(_configFile, $"{CostPerKW}|{TotalWatts}");
                return;
            }

            try
            {
                // Example: "0.33|7200|COM3|9600" splits into four parts, so both blocks below run;
                // "0.33|7200" fills only cost and total.
                var parts = File.ReadAllText(_configFile).Split('|');

                if (parts.Length > 1)
                {
                    // float.Parse and the interpolated write both use the current culture, so the
                    // file reads back correctly only under the same culture settings.
                    CostPerKW = float.Parse(parts[0]);
                    TotalWatts = ulong.Parse(parts[1]);
                }

                if (parts.Length > 3)
                {
                    COM = parts[2];
                    BAUD = int.Parse(parts[3]);
                }
            }
            catch
            {
                // Only cost and total are reset here; COM and BAUD keep any values parsed before
                // the failure.
                Console.WriteLine("[WARN] Config corrupted. Resetting.");
                CostPerKW = 0.33f;
                TotalWatts = 0;
            }
        }

        static void SaveConfig()
        {
            try
            {
                // The port and baud are appended only when both are known. Otherwise a saved file
                // would give a port without a baud, and LoadConfig needs more than three fields to
                // read either one.
                if (COM != null && BAUD != 0)
                {
                    File.WriteAllText(_configFile, $"{CostPerKW}|{TotalWatts}|{COM}|{BAUD}");
                }
                else
                {
                    File.WriteAllText(_configFile, $"{CostPerKW}|{TotalWatts}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[WARN] Failed to save config: " + ex.Message);
            }
        }

        /// <summary>
        /// Precedence: saved COM, then the first argument, then a numbered menu of the ports the
        /// system reports.
        /// </summary>
        static string GetPortFromArgsOrUser(string[] args)
        {
            if (COM != null)
            {
                return COM;
            }

            if (args.Length >= 1)
            {
                return args[0];
            }

            var ports = SerialPort.GetPortNames();
            if (ports.Length == 0)
                throw new Exception("No serial ports found!");

            Console.WriteLine("Available Serial Ports:");
            for (int i = 0; i < ports.Length; i++)
                Console.WriteLine($"{i + 1}: {ports[i]}");

            Console.Write("Select port number: ");
            int selection;
            // The menu is 1-based, so the loop repeats until the input parses and falls within 1
            // to ports.Length.
            while (!int.TryParse(Console.ReadLine(), out selection) || selection < 1 || selection > ports.Length)
                Console.Write("Invalid selection. Enter a valid port number: ");

            return ports[selection - 1];
        }

        /// <summary>
        /// Precedence: saved BAUD, then a second argument that parses as an integer, then a menu; a
        /// non-numeric second argument falls through to the menu.
        /// </summary>
        static int GetBaudFromArgsOrUser(string[] args)
        {
            if (BAUD != 0)
            {
                return BAUD;
            }
            if (args.Length >= 2 && int.TryParse(args[1], out int parsed))
                return parsed;

            int[] baudRates = { 9600, 1200, 4800, 19200 };
            Console.WriteLine("Available Baud Rates:");
            for (int i = 0; i < baudRates.Length; i++)
                Console.WriteLine($"{i + 1}: {baudRates[i]}");

            Console.Write("Select baud rate number: ");
            int selection;
            while (!int.TryParse(Console.ReadLine(), out selection) || selection < 1 || selection > baudRates.Length)
                Console.Write("Invalid selection. Enter a valid baud rate number: ");

            return baudRates[selection - 1];
        }

        private static void PrintStatus(RackPowerUpsClient ups)
        {
            Console.CursorVisible = false;

            int height = 28;
            int width = 60;


            // One sample is added per second, so TotalWatts counts watt-seconds. For example, 500
            // W for an hour gives 3600 × 500 = 1,800,000; divided by 3600 that is 500 Wh, and by
            // 1000 it is 0.5 kWh, costing 0.165 at 0.33 per kWh.
            TotalWatts += (ulong)ups.Watts;

            if (Log2Database)
            {
                InsertLog(ups);
            }
            string[] lines = new string[]
            {
                    $"Model: {ups.Model}   Version: {ups.Version}   Batteries: {ups.BatteryCount}",
                    $"Power:",
                    $"  Bypass Voltage     : {ups.BypassVoltage,8:F1} V   PF: {ups.BypassPF,5:F2}",
                    $"  Main Voltage       : {ups.MainVoltage,8:F1} V   PF: {ups.MainPF,5:F2}",
                    $"  Main Current       : {ups.MainCurrent,8:F1} A",
                    $"  Output Voltage     : {ups.OutputVoltage,8:F1} V   PF: {ups.OutputPF,5:F2}",
                    $"  Output Current     : {ups.OutCurrent,8:F1} A",
                    $"  Load               : {ups.LoadPercent,8:F1} %  ({ups.Watts} W / {ups.VA} VA)",
                    $"  Bus Voltage        : {ups.BusVoltage,8:F1} V",

                    $"Battery:",
                    $"  Voltage            : {ups.BatteryVoltage,8:F1} V",
                    $"  Current            : {ups.BatteryCurrent,8:F1} A",
                    $"  Capacity           : {ups.BatteryCapacity,8:F0} %",
                    $"  Temp               : {ups.BatteryTemp,8:F1} °C",
                    $"  Remaining          : {ups.BatteryTimeRemain,8:F1} min",

                    $"Frequencies:",
                    $"  Bypass Freq        : {ups.BypassFreq,8:F2} Hz",
                    $"  Main Freq          : {ups.MainFreq,8:F2} Hz",
                    $"  Output Freq        : {ups.OutputFreq,8:F2} Hz",

                    $"Charger / Inverter:",
                    $"  Charger Current    : {ups.ChargerCurrent,8:F1} A",
                    $"  Inverter Voltage   : {ups.InverterVoltage,8:F1} V",
                    $"  Rec IGBT Temp      : {ups.RecIGBTTemp,8:F1} °C",
                    $"  Inv IGBT Temp      : {ups.InvIGBTTemp,8:F1} °C",

                    $"Total Usage:",
                    $"  Energy (kWh)       : {TotalWatts / 3600d / 1000d,8:F3}",
                    $"  Cost ($)           : {TotalWatts / 3600d / 1000d * CostPerKW,8:F2}",
            };

            // Expand window width based on longest line
            foreach (var line in lines)
            {
                // Width only grows, to the longest line plus two columns, starting from 60.
                if (line.Length > width) width = line.Length + 2;
            }

            try
            {
                // Sizes are clamped to the largest window the console allows. Either resize call
                // can still throw, for example when the window and buffer sizes conflict, and the
                // empty catch lets drawing go ahead at the current size.
                if (width > Console.LargestWindowWidth)
                    width = Console.LargestWindowWidth;
                if (height > Console.LargestWindowHeight)
                    height = Console.LargestWindowHeight;

                Console.SetWindowSize(width, height);
                Console.SetBufferSize(width, height);
            }
            catch { }

            int row = 0;
            foreach (var line in lines)
            {
                // Each line goes to a fixed row from the top, so the screen is redrawn in place
                // instead of scrolling.
                WriteAt(row++, line);
            }
        }


        public static void WriteAt(int row, string text)
        {
            try
            {
                Console.SetCursorPosition(0, row);
                // Padding to the window width blanks any leftover characters from a longer value
                // drawn at the same row on the previous tick.
                Console.Write(text.PadRight(Console.WindowWidth));
            }
            catch { }
        }

        private static void InitializeDatabase()
        {
            // The file is created only when absent, so existing log data is kept across runs.
            if (!File.Exists(DbPath))
            {
                SQLiteConnection.CreateFile(DbPath);
            }

            using (var conn = new SQLiteConnection(ConnectionString))
            {
                conn.Open();

                // IF NOT EXISTS makes this safe to run on every start; it creates the UpsLogs
                // table only once and never alters an existing one.
                string createTableSql = @"
    CREATE TABLE IF NOT EXISTS UpsLogs (
        Id INTEGER PRIMARY KEY AUTOINCREMENT,
        Timestamp DATETIME NOT NULL,
        Model TEXT,
        Version TEXT,
        BatteryCount INTEGER,
        HardwareType TEXT,
        BypassVoltage REAL,
        MainVoltage REAL,
        MainCurrent REAL,
        OutputVoltage REAL,
        OutputCurrent REAL,
        LoadPercent REAL,
        Watts INTEGER,
        VA INTEGER,
        BusVoltage REAL,
        MaxWatt REAL,
        RatedOutputVoltage REAL,
        RatedOutputFreq REAL,
        RatedInputVoltage REAL,
        RatedInputFreq REAL,
        BypassPF REAL,
        MainPF REAL,
        OutputPF REAL,
        BatteryVoltage REAL,
        BatteryCurrent REAL,
        BatteryCapacity REAL,
        BatteryTemp REAL,
        BatteryTimeRemain REAL,
        Runtime REAL,
        BypassFreq REAL,
        MainFreq REAL,
        OutputFreq REAL,
        ChargerCurrent REAL,
        InverterVoltage REAL,
        RecIGBTTemp REAL,
        InvIGBTTemp REAL,
        CurrentSwitchState TEXT,
        CurrentOutputStatus TEXT,
        BatteryConnected INTEGER,
        IsAmbientOverTemp INTEGER,
        IsRecCanFail INTEGER,
        IsInvIoCanFail INTEGER,
        IsInvDataCanFail INTEGER,
        IsBypassPowerFuseFail INTEGER,
        IsRatedKvaOverRange INTEGER,
        BufferUnderRun INTEGER,
        UnderRunMethod TEXT
    );";

                using (var cmd = new SQLiteCommand(createTableSql, conn))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
