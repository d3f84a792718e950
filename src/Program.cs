/*
 * Connects to a RackPower UPS over a serial port, reads it once a second to redraw a fixed console
 * status screen, and keeps a running total of energy and cost. It can also log readings to SQLite
 * and serve single readings over HTTP, either as text or as a PNG image. Main loads the config
 * file first, because a stored port and baud skip both the command-line arguments and the prompts.
 * It then enables logging only if sqlite3.dll is present, opens the client, and starts the
 * optional HTTP thread and the one-second timer. The timer callback and the HTTP handler both read
 * the same client and share TotalWatts and TotalCost; the config methods read and write CostPerKW,
 * TotalWatts, COM and BAUD.
 */
using System;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Timers;
using RackPowerUPSConsole;
using RackPowerUPS;
using static RackPowerUPSConsole.Program;

partial class Program
{
    /// <summary>
    /// Port name read from the fourth-field config format; when it is set, GetPortFromArgsOrUser
    /// returns it without looking at args, and SaveConfig writes the four-field format only when
    /// both this and BAUD are set.
    /// </summary>
    static string COM;
    /// <summary>
    /// Drives the once-per-second polling; it is held in a field so the exit path can stop and
    /// dispose it.
    /// </summary>
    static System.Timers.Timer _statusTimer;

    static void Main(string[] args)
    {
        try
        {
            // Registered before anything else runs, so any assembly the runtime cannot locate
            // during the remaining startup is handed to OnResolveAssembly.
            AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;
            // Must run before port and baud are chosen, since a stored COM or a non-zero BAUD
            // makes those steps return at once.
            LoadConfig();
            Console.WriteLine("=== RackPower UPS ===");
            // Logging is switched on only by sqlite3.dll in the working directory, and the table
            // is created here before any tick can insert a row.
            Log2Database = File.Exists("sqlite3.dll");
            if(Log2Database)
            {
                Console.WriteLine("=== SQLite Enabled ===");
                InitializeDatabase();
            }
            
            Console.Title = "RackPower-UPS";

            // Get port and baud
            string port = GetPortFromArgsOrUser(args);
            int baud = GetBaudFromArgsOrUser(args);

            Console.WriteLine($"Selected Port: {port}");
            Console.WriteLine($"Selected Baud Rate: {baud}");

            // The using block disposes the client when Main leaves it, whether after the exit
            // prompt or after an exception.
            using (RackPowerUpsClient ups = new RackPowerUpsClient(port, baud))
            {
                // Opened before the HTTP handler and the timer are started, because both read
                // properties from this client.
                ups.Open();

                // The HTTP server is started only when index.html exists in the working directory;
                // the lambda turns a request path into the value to send back.
                if(File.Exists("index.html")){
                    Console.WriteLine("Starting HTTP server on :8000");
                    // HttpServer.Start runs on its own background thread, so it does not keep the
                    // process alive after Main returns; its handler runs alongside the timer
                    // callback and reads the same client.
                    new Thread(new HttpServer(8000, path => {
                        // Example: "/size=32/color=FF0000/Watts.png" splits into "", "size=32",
                        // "color=FF0000" and "Watts.png", giving a 32 px font, red text, param
                        // "Watts" and a PNG reply.
                        string[] segments = path.Split('/');
                        // By default the reply is plain text; a PNG uses 24 px black text unless
                        // the path overrides it.
                        float pngFontSize = 24;
                        string pngColor = "000000";
                        string param = null;
                        bool toPng = false;
                        // Check if request ends with .png -> generate banner
                        foreach(string segment in segments)
                        {
                            // The prefix match ignores case; a size that does not parse keeps the
                            // previous value, so "size=abc" leaves 24.
                            if(segment.StartsWith("size=", StringComparison.OrdinalIgnoreCase)){
                                float size;
                                if (float.TryParse(segment.Substring(5), out size)){
                                    pngFontSize = size;
                                }
                            } else if(segment.StartsWith("color=", StringComparison.OrdinalIgnoreCase)){
                                // The color is taken as written and is only checked when
                                // GeneratePng parses it.
                                pngColor = segment.Substring(6);
                            } else if(segment.EndsWith(".png", StringComparison.OrdinalIgnoreCase)){
                                param = segment.Substring(0, segment.Length - 4); // remove .png
                                toPng = true;
                            }
                        }
                        // Without a .png segment, the last segment names the reading, so "/Watts"
                        // returns the watt text; a trailing slash leaves an empty name, which
                        // falls to the default case.
                        if (param == null) 
                        {
                            param = segments[segments.Length - 1].Replace(".png","");
                        }

                        object outputValue = null;
                        // Matching is exact and case-sensitive. HardwareType and CurrentHardware
                        // both return the same hardware value.
                        switch(param){
                            case "Model":
                                // Model, Version and UnderRunMethod are passed through as they
                                // are, while the other readings are converted to strings.
                                outputValue = ups.Model;
                                break;
                            case "Version":
                                outputValue = ups.Version;
                                break;
                            case "BatteryCount":
                                outputValue = ups.BatteryCount.ToString();
                                break;
                            case "HardwareType":
                                outputValue = ups.CurrentHardware.ToString();
                                break;
                            case "BypassVoltage":
                                // Decimal readings are rounded to two places and formatted with
                                // the current culture, so the decimal separator depends on the
                                // machine.
                                outputValue = Math.Round(ups.BypassVoltage, 2).ToString();
                                break;
                            case "BypassCurrent":
                                outputValue = Math.Round(ups.BypassCurrent, 2).ToString();
                                break;
                            case "MainVoltage":
                                outputValue = Math.Round(ups.MainVoltage, 2).ToString();
                                break;
                            case "MainVoltage2":
                                outputValue = Math.Round(ups.MainVoltage2, 2).ToString();
                                break;
                            case "MainVoltage3":
                                outputValue = Math.Round(ups.MainVoltage3, 2).ToString();
                                break;
                            case "OutputVoltage":
                                outputValue = Math.Round(ups.OutputVoltage, 2).ToString();
                                break;
                            case "VA":
                                outputValue = ups.VA.ToString();
                                break;
                            case "OutputReactivePower":
                                outputValue = Math.Round(ups.OutputReactivePower,2).ToString();
                                break;
                            case "Watts":
                                outputValue = ups.Watts.ToString();
                                break;
                            case "BatteryVoltage":
                                outputValue = Math.Round(ups.BatteryVoltage, 2).ToString();
                                break;
                            case "BatteryCurrent":
                                outputValue = Math.Round(ups.BatteryCurrent, 2).ToString();
                                break;
                            case "BatteryCapacity":
                                outputValue = Math.Round(ups.BatteryCapacity, 2).ToString();
                                break;
                            case "BatteryTimeRemain":
                                outputValue = Math.Round(ups.BatteryTimeRemain, 2).ToString();
                                break;
                            case "BatteryTemp":
                                outputValue = Math.Round(ups.BatteryTemp, 2).ToString();
                                break;
                            case "Runtime":
                                outputValue = Math.Round(ups.Runtime, 2).ToString();
                                break;
                            case "BypassFanHour":
                                outputValue = Math.Round(ups.BypassFanHour, 2).ToString();
                                break;
                            case "DustFilterDays":
                                outputValue = Math.Round(ups.DustFilterDays, 2).ToString();
                                break;
                            case "DischargeHours":
                                outputValue = Math.Round(ups.DischargeHours, 2).ToString();
                                break;
                            case "DischargeAmount":
                                outputValue = Math.Round(ups.DischargeAmount, 2).ToString();
                                break;
                            case "LockRemainTime":
                                outputValue = Math.Round(ups.LockRemainTime, 2).ToString();
                                break;
                            case "UPSKey":
                                outputValue = Math.Round(ups.UPSKey, 2).ToString();
                                break;
                            case "UPSType":
                                outputValue = Math.Round(ups.UPSType, 2).ToString();
                                break;
                            case "CurrentCorrectableMark":
                                outputValue = Math.Round(ups.CurrentCorrectableMark, 2).ToString();
                                break;
                            case "InverterAvgVolt":
                                outputValue = Math.Round(ups.InverterAvgVolt, 2).ToString();
                                break;
                            case "BypassAvgVolt":
                                outputValue = Math.Round(ups.BypassAvgVolt, 2).ToString();
                                break;
                            case "SelfAgingMode":
                                outputValue = Math.Round(ups.SelfAgingMode, 2).ToString();
                                break;
                            case "BusVoltage":
                                outputValue = Math.Round(ups.BusVoltage, 2).ToString();
                                break;
                            case "Syscode":
                                outputValue = Math.Round(ups.Syscode, 2).ToString();
                                break;
                            case "AmbientTemp":
                                outputValue = Math.Round(ups.AmbientTemp, 2).ToString();
                                break;
                            case "LoadPercent":
                                outputValue = Math.Round(ups.LoadPercent, 2).ToString();
                                break;
                            case "BypassFreq":
                                outputValue = Math.Round(ups.BypassFreq, 2).ToString();
                                break;
                            case "MainFreq":
                                outputValue = Math.Round(ups.MainFreq, 2).ToString();
                                break;
                            case "MainFreq2":
                                outputValue = Math.Round(ups.MainFreq2, 2).ToString();
                                break;
                            case "MainFreq3":
                                outputValue = Math.Round(ups.MainFreq3, 2).ToString();
                                break;
                            case "OutputFreq":
                                outputValue = Math.Round(ups.OutputFreq, 2).ToString();
                                break;
                            case "RatedOutputVoltage":
                                outputValue = Math.Round(ups.RatedOutputVoltage, 2).ToString();
                                break;
                            case "RatedOutputFreq":
                                outputValue = Math.Round(ups.RatedOutputFreq, 2).ToString();
                                break;
                            case "RatedInputVoltage":
                                outputValue = Math.Round(ups.RatedInputVoltage, 2).ToString();
                                break;
                            case "RatedInputFreq":
                                outputValue = Math.Round(ups.RatedInputFreq, 2).ToString();
                                break;
                            case "ChargerCurrent":
                                outputValue = Math.Round(ups.ChargerCurrent, 2).ToString();
                                break;
                            case "ChargerVoltage":
                                outputValue = Math.Round(ups.ChargerVoltage, 2).ToString();
                                break;
                            case "InverterVoltage":
                                outputValue = Math.Round(ups.InverterVoltage, 2).ToString();
                                break;
                            case "FanRunTime":
                                outputValue = Math.Round(ups.FanRunTime, 2).ToString();
                                break;
                            case "CapacitorTime":
                                outputValue = Math.Round(ups.CapacitorTime, 2).ToString();
                                break;
                            case "RecIGBTTemp":
                                outputValue = Math.Round(ups.RecIGBTTemp, 2).ToString();
                                break;
                            case "InvIGBTTemp":
                                outputValue = Math.Round(ups.InvIGBTTemp, 2).ToString();
                                break;
                            case "MaxWatt":
                                outputValue = Math.Round(ups.MaxWatt, 2).ToString();
                                break;
                            case "MainCurrent":
                                outputValue = Math.Round(ups.MainCurrent, 2).ToString();
                                break;
                            case "MainCurrent2":
                                outputValue = Math.Round(ups.MainCurrent2, 2).ToString();
                                break;
                            case "MainCurrent3":
                                outputValue = Math.Round(ups.MainCurrent3, 2).ToString();
                                break;
                            case "OutCurrent":
                                outputValue = Math.Round(ups.OutCurrent, 2).ToString();
                                break;
                            case "BypassPF":
                                outputValue = Math.Round(ups.BypassPF, 2).ToString();
                                break;
                            case "MainPF":
                                outputValue = Math.Round(ups.MainPF, 2).ToString();
                                break;
                            case "MainPF2":
                                outputValue = Math.Round(ups.MainPF2, 2).ToString();
                                break;
                            case "MainPF3":
                                outputValue = Math.Round(ups.MainPF3, 2).ToString();
                                break;
                            case "OutputPF":
                                outputValue = Math.Round(ups.OutputPF, 2).ToString();
                                break;
                            case "CurrentSwitchState":
                                outputValue = ups.CurrentSwitchState.ToString();
                                break;
                            case "CurrentOutputStatus":
                                outputValue = ups.CurrentOutputStatus.ToString();
                                break;
                            case "CurrentHardware":
                                outputValue = ups.CurrentHardware.ToString();
                                break;
                            case "StatusFlags":
                                outputValue = ups.StatusFlags.ToString();
                                break;
                            case "StatusFlags2":
                                outputValue = ups.StatusFlags2.ToString();
                                break;
                            case "StatusFlags3":
                                outputValue = ups.StatusFlags3.ToString();
                                break;
                            case "IsAmbientOverTemp":
                                // Boolean flags are sent as "1" or "0" rather than True or False.
                                outputValue = ups.IsAmbientOverTemp?"1":"0";
                                break;
                            case "IsRecCanFail":
                                outputValue = ups.IsRecCanFail?"1":"0";
                                break;
                            case "IsInvIoCanFail":
                                outputValue = ups.IsInvIoCanFail?"1":"0";
                                break;
                            case "IsInvDataCanFail":
                                outputValue = ups.IsInvDataCanFail?"1":"0";
                                break;
                            case "IsBypassPowerFuseFail":
                                outputValue = ups.IsBypassPowerFuseFail?"1":"0";
                                break;
                            case "IsRatedKvaOverRange":
                                outputValue = ups.IsRatedKvaOverRange?"1":"0";
                                break;
                            case "BatteryConnected":
                                outputValue = ups.BatteryConnected?"1":"0";
                                break;
                            case "BufferUnderRun":
                                outputValue = ups.BufferUnderRun.ToString();
                                break;
                            case "UnderRunMethod":
                                outputValue = ups.UnderRunMethod;
                                break;
                            case "TotalCost":
                                // TotalCost and TotalWatts are the program's own running totals
                                // kept by PrintStatus, not values read from the UPS.
                                outputValue = TotalCost.ToString();
                                break;
                            case "TotalWatts":
                                outputValue = TotalWatts.ToString();
                                break;
                            default:
                                // Unknown names give an empty string. As text that is an empty
                                // reply; for a PNG, GeneratePng replaces the empty text with
                                // "N/A", because the ?? only catches null.
                                outputValue = "";
                                break;
                        }

                        // Generate PNG
                        if (toPng)
                            return GeneratePng((outputValue?.ToString() ?? "N/A"), pngFontSize, pngColor); // Return raw PNG bytes

                        // Return raw value for other endpoints
                        return outputValue;
                    }).Start) { IsBackground = true }.Start();
                }

                Console.WriteLine($"Model: {ups.Model}, Version: {ups.Version}");

                // Start async event display
                _statusTimer = new System.Timers.Timer(1000);
                // Elapsed fires on a thread-pool thread every second; with AutoReset set, the next
                // tick is raised whether or not the previous handler has finished.
                _statusTimer.Elapsed += (sender, e) =>
                {
                    try {
                        // While the port is closed, a tick does nothing at all, and the save
                        // countdown is paused too.
                        if (ups._serialPort.IsOpen)
                        {
                            PrintStatus(ups);
                            // When the countdown reaches 0 it is reset to 180 and the config is
                            // saved, then the decrement leaves 179. At one tick per second that is
                            // one save about every three minutes of open-port polling.
                            if(SaveFileTimer == 0){SaveFileTimer = 180;SaveConfig();}
                            SaveFileTimer--;
                        }

                    }
                    catch (TimeoutException tx) {
                        // Timeouts are shown as one-line warnings and other exceptions are printed
                        // in full; in both cases the timer keeps running for the next tick.
                        Console.WriteLine($"[WARN] Serial timeout: {tx.Message}");
                    }
                    catch (Exception x) {
                        Console.WriteLine($"[ERROR] {x}");
                    }
                };
                
                _statusTimer.AutoReset = true;
                _statusTimer.Start();
                Console.WriteLine($"Polling UPS Info....\nType exit to quit");
                // Reading one line keeps Main inside the using block while the timer and HTTP
                // thread work; typing exit stops the timer before the client is disposed.
                if(Console.ReadLine()=="exit")
                {
                    _statusTimer.Stop();
                    _statusTimer.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            // Any setup failure ends up here, such as no serial ports, a failed open or a database
            // error.
            Console.WriteLine($"Fatal error: {ex}");
        }
        // Waits for a key so the console window stays open to show the final messages.
        Console.WriteLine("Press any key to close");
        Console.ReadKey();
    }
    /// <summary>
    /// Draws the text on a tightly sized transparent canvas. It measures the string on a 1x1
    /// scratch bitmap, sizes the image to the rounded-up measurement plus a 2 px border, draws at
    /// (1,1) for a 1 px margin, and returns the encoded PNG bytes.
    /// </summary>
    static byte[] GeneratePng(string text, float fontSize = 24, string hexColor = "000000")
    {
        if (string.IsNullOrEmpty(text)){
            text = "N/A";
        }
        Color fontColor = Color.Black;

        try
        {
            if (!string.IsNullOrEmpty(hexColor))
            {
                // "FF0000" parses to 0xFF0000, whose top byte gives an alpha of 0, so the outer
                // FromArgb forces alpha to 255 for opaque red. An eight-digit value loses its
                // alpha byte the same way. A "#" prefix, bad hex digits or overflow throw, and the
                // catch falls back to black.
                int rgb = int.Parse(hexColor, System.Globalization.NumberStyles.HexNumber);
                fontColor = Color.FromArgb(255, Color.FromArgb(rgb));
            }
        }
        catch
        {
            fontColor = Color.Black; // fallback
        }

        // GraphicsUnit.Pixel makes the size a pixel height that does not depend on screen DPI; it
        // is the value from the "size=" path segment.
        using (Font font = new Font("Microsoft Sans Serif", fontSize, FontStyle.Regular, GraphicsUnit.Pixel))
        {
            // Measure text size
            SizeF size;
            // MeasureString needs a Graphics object, so a throwaway 1x1 bitmap supplies one before
            // the real canvas size is known.
            using (Bitmap tmp = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(tmp))
            {
                size = g.MeasureString(text, font);
            }

            // Example: a measurement of 57.3 by 27.6 becomes 58+2 = 60 by 28+2 = 30 pixels.
            int width = (int)Math.Ceiling(size.Width) + 2;
            int height = (int)Math.Ceiling(size.Height) + 2;

            using (Bitmap bmp = new Bitmap(width, height))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                // A new Bitmap is 32-bit ARGB by default, so the transparent background is kept in
                // the PNG.
                g.Clear(Color.Transparent);
                using (Brush brush = new SolidBrush(fontColor))
                {
                g.DrawString(text, font, brush, new PointF(1, 1));
                }

                using (MemoryStream ms = new MemoryStream())
                {
                    bmp.Save(ms, ImageFormat.Png);
                    // ToArray copies the encoded bytes out before the stream is disposed.
                    return ms.ToArray();
                }
            }
        }
    }
    /// <summary>
    /// The file holds either "cost|watts" or "cost|watts|port|baud". If the file is missing, it is
    /// created with the current cost and total and the method returns, so COM stays null and the
    /// port is taken from args or a prompt.
    /// </summary>
    static void LoadConfig(){
        if(!File.Exists(_configFile))
        {
            File.WriteAllText(_configFile, $"{CostPerKW}|{TotalWatts}");
            return;
        }
        try{
            string[] parts = File.ReadAllText(_configFile).Split('|');
            // Two or more fields load cost and totals; a port and baud are read only when four or
            // more fields exist, so a three-field file ignores its third field. Example:
            // "0.33|7200000|COM3|9600" gives cost 0.33, 7,200,000 watt-seconds (2 kWh), COM3 and
            // 9600 baud.
            if(parts.Length > 1){
                // Parsing uses the current culture, so the saved cost must use the same decimal
                // separator it was written with.
                CostPerKW = float.Parse(parts[0]);
                TotalWatts = ulong.Parse(parts[1]);
            }
            if(parts.Length > 3){
                COM = parts[2];
                BAUD = int.Parse(parts[3]);
            }
        }
        catch
        {
            // Any parse error resets cost and energy in memory only; the file is overwritten at
            // the next SaveConfig.
            Console.WriteLine("[WARN] Config corrupted. Resetting.");
            CostPerKW = 0.33f;
            TotalWatts = 0;
        }
    }
    /// <summary>
    /// Writes the same two- or four-field layout that LoadConfig reads. Write failures are only
    /// reported, so the timer callback that calls this keeps going.
    /// </summary>
    static void SaveConfig(){
        try{
            if(COM != null && BAUD != 0){
                File.WriteAllText(_configFile, $"{CostPerKW}|{TotalWatts}|{COM}|{BAUD}");
                return;
            }
            File.WriteAllText(_configFile, $"{CostPerKW}|{TotalWatts}");
        }
        catch (Exception ex)
        {

            Console.WriteLine($"[WARN] Failed to save config: {ex.Message}");
        }
    }
    /// <summary>
    /// Order of precedence: port from config, then the first argument, then a numbered menu of the
    /// serial ports found on the system.
    /// </summary>
    static string GetPortFromArgsOrUser(string[] args)
    {
        if(COM != null){return COM;}

        if (args.Length >= 1)
        {
            return args[0];
        }

        string[] ports = SerialPort.GetPortNames();
        if (ports.Length == 0)
        {
            throw new Exception("No serial ports found!");
        }

        Console.WriteLine("Available Serial Ports:");
        for (int i = 0; i < ports.Length; i++)
        {
            Console.WriteLine($"{i + 1}: {ports[i]}");
        }

        Console.Write("Select port number: ");
        int selection;
        // The menu is 1-based: with COM1 and COM3 listed, typing 2 returns COM3, while 0, 3 or
        // non-numbers ask again.
        while (!int.TryParse(Console.ReadLine(), out selection) || selection < 1 || selection > ports.Length)
        {
            Console.Write("Invalid selection. Enter a valid port number: ");
        }

        return ports[selection - 1];
    }

    /// <summary>
    /// Order of precedence: non-zero BAUD from config, then the second argument if it parses, then
    /// a menu. An unparseable second argument falls through to the menu, and a baud can only come
    /// from args when the port is given as the first.
    /// </summary>
    static int GetBaudFromArgsOrUser(string[] args)
    {
        if(BAUD != 0){return BAUD;}
        
        int parsedBaud;
        if (args.Length >= 2 && int.TryParse(args[1], out parsedBaud))
        {
            return parsedBaud;
        }

        // Menu entry 1 is 9600, entry 4 is 19200.
        int[] commonBaudRates = { 9600, 1200, 4800, 19200};

        Console.WriteLine("Available Baud Rates:");
        for (int i = 0; i < commonBaudRates.Length; i++)
        {
            Console.WriteLine($"{i + 1}: {commonBaudRates[i]}");
        }

        Console.Write("Select baud rate number: ");
        int selection;
        while (!int.TryParse(Console.ReadLine(), out selection) || selection < 1 || selection > commonBaudRates.Length)
        {
            Console.Write("Invalid selection. Enter a valid baud rate number: ");
        }

        return commonBaudRates[selection - 1];
    }

    /// <summary>
    /// Each call counts as one second, because the timer ticks every 1000 ms. It adds the current
    /// wattage to the running total and recomputes cost before drawing.
    /// </summary>
    static void PrintStatus(RackPowerUpsClient ups)
    {
        Console.CursorVisible = false;

        int height = 29;
        int width = 60;

        // Adding watts once per second stores energy in watt-seconds; 500 W for an hour is 3600
        // ticks, or 1,800,000 Ws.
        TotalWatts += (ulong)ups.Watts; // Ws
        // Watt-seconds divided by 3600 and by 1000 give kWh, times the price, rounded to three
        // places: 1,800,000 Ws is 0.5 kWh, which costs 0.165 at 0.33.
        TotalCost = (float)Math.Round((TotalWatts/3600.0/1000.0)*CostPerKW,3);

        if(Log2Database){
            // One database row per tick, written after the totals have been updated.
            InsertLog(ups);
        }

        // The 28 lines fit inside the 29-row window height used for the resize.
        var lines = new[]
        {   
            $"Model: {ups.Model}   Version: {ups.Version}   Batteries: {ups.BatteryCount}",
            $"Power:",
            $"  Bypass Voltage     : {ups.BypassVoltage,8:F1} V   PF: {ups.BypassPF,5:F2}   Current: {ups.BypassCurrent,8:F1} A",
            $"  Main Voltage 1     : {ups.MainVoltage,8:F1} V   PF: {ups.MainPF,5:F2}   Current: {ups.MainCurrent,8:F1} A",
            $"  Output Voltage     : {ups.OutputVoltage,8:F1} V   PF: {ups.OutputPF,5:F2}   Current: {ups.OutCurrent,8:F1} A",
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
            $"  Main Freq        : {ups.MainFreq,8:F2} Hz",
            $"  Output Freq        : {ups.OutputFreq,8:F2} Hz",
            $"Charger / Inverter:",
            $"  Charger Current    : {ups.ChargerCurrent,8:F1} A",
            $"  Charger Voltage    : {ups.ChargerVoltage,8:F1} V",
            $"  Inverter Voltage   : {ups.InverterVoltage,8:F1} V",
            $"  Rec IGBT Temp      : {ups.RecIGBTTemp,8:F1} °C",
            $"  Inv IGBT Temp      : {ups.InvIGBTTemp,8:F1} °C",
            $"  Inverter Avg Volt. : {ups.InverterAvgVolt,8:F1} V",
            $"  Bypass Avg Volt.   : {ups.BypassAvgVolt,8:F1} V",
            $"Totals:",
            $"  Energy (kWh)       : {TotalWatts/3600.0/1000.0,8:F3}",
            $"  Cost ($)           : {TotalCost,8:F2}"
        };

        // Adjust width
        foreach (var line in lines)
            if (line.Length > width)
                width = line.Length + 2;

        // The width grows past 60 only to the longest line plus 2, and is then clamped to what the
        // console allows. Hosts that cannot resize throw, and the error is ignored so the screen
        // is still drawn.
        try
        {
            if (width > Console.LargestWindowWidth) width = Console.LargestWindowWidth;
            if (height > Console.LargestWindowHeight) height = Console.LargestWindowHeight;
            
            Console.SetWindowSize(width, height);
            // The buffer is set to the window size so the screen has no scroll area.
            Console.SetBufferSize(width, height);
        }
        catch
        {
            // fallback if resizing not supported
        }

        // Rows start at 0 on every tick, so the screen is rewritten in place instead of scrolling.
        int row = 0;
        foreach (var line in lines)
            WriteAt(row++, line);            
    }

    public static void WriteAt(int row, string text)
    {
        try
        {
            Console.SetCursorPosition(0, row);
            // Padding to the full window width erases leftover characters when a value gets
            // shorter, such as "1234.5" becoming "99.0".
            Console.Write(text.PadRight(Console.WindowWidth)); // overwrite previous text
        }
        catch
        {
            // fallback if resizing not supported
        }
    }

    /// <summary>
    /// Creates the database file if it is missing, then runs CREATE TABLE IF NOT EXISTS so later
    /// runs keep the existing rows. Column names follow the HTTP reading names, except that
    /// OutCurrent is stored as OutputCurrent.
    /// </summary>
    static void InitializeDatabase()
    {

        if (!File.Exists(DbPath))
        {
            SQLiteConnection.CreateFile(DbPath);
        }

        // ConnectionString and DbPath must point to the same file for the created file to be the
        // one that is opened.
        using (var conn = new SQLiteConnection(ConnectionString))
        {
            conn.Open();
            string sql = @"
CREATE TABLE IF NOT EXISTS UpsLogs (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Timestamp DATETIME NOT NULL,
    Model TEXT,
    Version TEXT,
    BatteryCount INTEGER,
    HardwareType TEXT,
    BypassVoltage REAL,
    BypassCurrent REAL,
    MainVoltage REAL,
    MainVoltage2 REAL,
    MainVoltage3 REAL,
    MainCurrent REAL,
    MainCurrent2 REAL,
    MainCurrent3 REAL,
    OutputVoltage REAL,
    OutputCurrent REAL,
    LoadPercent REAL,
    Watts INTEGER,
    VA INTEGER,
    OutputReactivePower REAL,
    BusVoltage REAL,
    MaxWatt REAL,
    RatedOutputVoltage REAL,
    RatedOutputFreq REAL,
    RatedInputVoltage REAL,
    RatedInputFreq REAL,
    BypassPF REAL,
    MainPF REAL,
    MainPF2 REAL,
    MainPF3 REAL,
    OutputPF REAL,
    BatteryVoltage REAL,
    BatteryCurrent REAL,
    BatteryCapacity REAL,
    BatteryTemp REAL,
    BatteryTimeRemain REAL,
    Runtime REAL,
    BypassFanHour REAL,
    DustFilterDays REAL,
    DischargeHours REAL,
    DischargeAmount REAL,
    LockRemainTime REAL,
    UPSKey REAL,
    UPSType REAL,
    CurrentCorrectableMark REAL,
    InverterAvgVolt REAL,
    BypassAvgVolt REAL,
    SelfAgingMode REAL,
    Syscode REAL,
    AmbientTemp REAL,
    BypassFreq REAL,
    MainFreq REAL,
    MainFreq2 REAL,
    MainFreq3 REAL,
    OutputFreq REAL,
    ChargerCurrent REAL,
    ChargerVoltage REAL,
    InverterVoltage REAL,
    FanRunTime REAL,
    CapacitorTime REAL,
    RecIGBTTemp REAL,
    InvIGBTTemp REAL,
    CurrentSwitchState TEXT,
    CurrentOutputStatus TEXT,
    BatteryConnected INTEGER,
    StatusFlags INTEGER,
    StatusFlags2 INTEGER,
    StatusFlags3 INTEGER,
    IsAmbientOverTemp INTEGER,
    IsRecCanFail INTEGER,
    IsInvIoCanFail INTEGER,
    IsInvDataCanFail INTEGER,
    IsBypassPowerFuseFail INTEGER,
    IsRatedKvaOverRange INTEGER,
    BufferUnderRun INTEGER,
    UnderRunMethod TEXT
);";
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                // Errors here are not caught in this method; they reach Main's catch and end the
                // program as a fatal error.
                cmd.ExecuteNonQuery();
            }
        }
    }
}
