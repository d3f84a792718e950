/*
 * Holds the shared static settings and running totals of a console program that reads a UPS, and
 * writes a snapshot of a UPS reading into a SQLite database. The fields are static, so every part
 * of this partial class reads and writes the same values. An assembly-resolve handler finds
 * missing libraries by looking for a matching .dll file. InsertLog takes any object that exposes
 * the expected reading properties and adds one row per call to the UpsLogs table, opening and
 * closing its own connection each time.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using RackPowerUPS;

namespace RackPowerUPSConsole
{
    internal partial class Program
    {
        internal static string _configFile = "config.txt";
        /// <summary>
        /// Default tariff, used until something else assigns a value.
        /// </summary>
        internal static float CostPerKW = 0.33f;
        internal static ulong TotalWatts;
        internal static float TotalCost;
        internal static int BAUD;
        /// <summary>
        /// BAUD, SaveFileTimer and Log2Database start at 0, 0 and false until assigned.
        /// </summary>
        internal static int SaveFileTimer;
        internal static bool Log2Database;
        internal static string DbPath = "RackPowerUPS.db";
        /// <summary>
        /// Built once when the class is initialised, so assigning DbPath afterwards leaves the
        /// connection string pointing at the old file unless this field is rebuilt too.
        /// </summary>
        internal static string ConnectionString = $"Data Source={DbPath}";

        /// <summary>
        /// Returning null lets normal resolution fail as usual when no matching file is found.
        /// </summary>
        internal static Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
        {
            // Reduces the full display name, with version, culture and key parts, to its simple
            // name: a request for System.Data.SQLite becomes System.Data.SQLite.dll.
            string file = new AssemblyName(args.Name).Name + ".dll";
            // The relative file name is checked against the current working directory, not the
            // executable's folder, and then loaded by its full path.
            return File.Exists(file) ? Assembly.LoadFrom(Path.GetFullPath(file)) : null;
        }

        /// <summary>
        /// Because ups is dynamic, each property is looked up at run time. A missing property
        /// throws when that line runs, before the insert.
        /// </summary>
        public static void InsertLog(dynamic ups)
        {
            // A new connection is made for each row and disposed at the end of the block. The
            // UpsLogs table and all of its columns must already exist.
            using (SQLiteConnection conn = new SQLiteConnection(ConnectionString))
            {
                conn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand(@"
    INSERT INTO UpsLogs
    (Timestamp, Model, Version, BatteryCount, HardwareType, BypassVoltage, MainVoltage, MainCurrent, OutputVoltage, OutputCurrent, LoadPercent, Watts, VA, BusVoltage, MaxWatt, RatedOutputVoltage, RatedOutputFreq, RatedInputVoltage, RatedInputFreq, BypassPF, MainPF, OutputPF, BatteryVoltage, BatteryCurrent, BatteryCapacity, BatteryTemp, BatteryTimeRemain, Runtime, BypassFreq, MainFreq, OutputFreq, ChargerCurrent, InverterVoltage, RecIGBTTemp, InvIGBTTemp, CurrentSwitchState, CurrentOutputStatus, BatteryConnected, IsAmbientOverTemp, IsRecCanFail, IsInvIoCanFail, IsInvDataCanFail, IsBypassPowerFuseFail, IsRatedKvaOverRange, BufferUnderRun, UnderRunMethod)
    VALUES
    (@ts, @model, @ver, @batCount, @hw, @bypassV, @mainV, @mainC, @outV, @outC, @load, @watts, @va, @busV, @maxWatt, @ratedOutV, @ratedOutF, @ratedInV, @ratedInF, @bypassPF, @mainPF, @outPF, @battV, @battC, @battCap, @battT, @battRemain, @runtime, @bypassF, @mainF, @outF, @chargerC, @invV, @recTemp, @invTemp, @switchState, @outStatus, @battConnected, @ambientTemp, @recCanFail, @invIoFail, @invDataFail, @bypassFuseFail, @ratedKvaOver, @bufferUnderRun, @underRunMethod);", conn))
                {
                    // Local time, not UTC, so rows written across a clock change can be out of
                    // order.
                    cmd.Parameters.AddWithValue("@ts", DateTime.Now);
                    cmd.Parameters.AddWithValue("@model", ups.Model);
                    cmd.Parameters.AddWithValue("@ver", ups.Version);
                    cmd.Parameters.AddWithValue("@batCount", ups.BatteryCount);
                    // Hardware type, switch state and output status are stored as their ToString
                    // text.
                    cmd.Parameters.AddWithValue("@hw", ups.CurrentHardware.ToString());
                    // Math.Round picks its overload at run time from the property's actual numeric
                    // type, and keeps two decimals: 229.456 becomes 229.46.
                    cmd.Parameters.AddWithValue("@bypassV", Math.Round(ups.BypassVoltage, 2));
                    cmd.Parameters.AddWithValue("@mainV", Math.Round(ups.MainVoltage, 2));
                    cmd.Parameters.AddWithValue("@mainC", Math.Round(ups.MainCurrent, 2));
                    cmd.Parameters.AddWithValue("@outV", Math.Round(ups.OutputVoltage, 2));
                    cmd.Parameters.AddWithValue("@outC", Math.Round(ups.OutCurrent, 2));
                    cmd.Parameters.AddWithValue("@load", Math.Round(ups.LoadPercent, 2));
                    cmd.Parameters.AddWithValue("@watts", ups.Watts);
                    cmd.Parameters.AddWithValue("@va", ups.VA);
                    cmd.Parameters.AddWithValue("@busV", Math.Round(ups.BusVoltage, 2));
                    cmd.Parameters.AddWithValue("@maxWatt", Math.Round(ups.MaxWatt, 2));
                    cmd.Parameters.AddWithValue("@ratedOutV", Math.Round(ups.RatedOutputVoltage, 2));
                    cmd.Parameters.AddWithValue("@ratedOutF", Math.Round(ups.RatedOutputFreq, 2));
                    cmd.Parameters.AddWithValue("@ratedInV", Math.Round(ups.RatedInputVoltage, 2));
                    cmd.Parameters.AddWithValue("@ratedInF", Math.Round(ups.RatedInputFreq, 2));
                    cmd.Parameters.AddWithValue("@bypassPF", Math.Round(ups.BypassPF, 2));
                    cmd.Parameters.AddWithValue("@mainPF", Math.Round(ups.MainPF, 2));
                    cmd.Parameters.AddWithValue("@outPF", Math.Round(ups.OutputPF, 2));
                    cmd.Parameters.AddWithValue("@battV", Math.Round(ups.BatteryVoltage, 2));
                    cmd.Parameters.AddWithValue("@battC", Math.Round(ups.BatteryCurrent, 2));
                    cmd.Parameters.AddWithValue("@battCap", Math.Round(ups.BatteryCapacity, 2));
                    cmd.Parameters.AddWithValue("@battT", Math.Round(ups.BatteryTemp, 2));
                    cmd.Parameters.AddWithValue("@battRemain", Math.Round(ups.BatteryTimeRemain, 2));
                    cmd.Parameters.AddWithValue("@runtime", Math.Round(ups.Runtime, 2));
                    cmd.Parameters.AddWithValue("@bypassF", Math.Round(ups.BypassFreq, 2));
                    cmd.Parameters.AddWithValue("@mainF", Math.Round(ups.MainFreq, 2));
                    cmd.Parameters.AddWithValue("@outF", Math.Round(ups.OutputFreq, 2));
                    cmd.Parameters.AddWithValue("@chargerC", Math.Round(ups.ChargerCurrent, 2));
                    cmd.Parameters.AddWithValue("@invV", Math.Round(ups.InverterVoltage, 2));
                    cmd.Parameters.AddWithValue("@recTemp", Math.Round(ups.RecIGBTTemp, 2));
                    cmd.Parameters.AddWithValue("@invTemp", Math.Round(ups.InvIGBTTemp, 2));
                    cmd.Parameters.AddWithValue("@switchState", ups.CurrentSwitchState.ToString());
                    cmd.Parameters.AddWithValue("@outStatus", ups.CurrentOutputStatus.ToString());
                    // Boolean flags are stored as the integers 1 or 0.
                    cmd.Parameters.AddWithValue("@battConnected", ups.BatteryConnected ? 1 : 0);
                    cmd.Parameters.AddWithValue("@ambientTemp", ups.IsAmbientOverTemp ? 1 : 0);
                    cmd.Parameters.AddWithValue("@recCanFail", ups.IsRecCanFail ? 1 : 0);
                    cmd.Parameters.AddWithValue("@invIoFail", ups.IsInvIoCanFail ? 1 : 0);
                    cmd.Parameters.AddWithValue("@invDataFail", ups.IsInvDataCanFail ? 1 : 0);
                    cmd.Parameters.AddWithValue("@bypassFuseFail", ups.IsBypassPowerFuseFail ? 1 : 0);
                    cmd.Parameters.AddWithValue("@ratedKvaOver", ups.IsRatedKvaOverRange ? 1 : 0);
                    cmd.Parameters.AddWithValue("@bufferUnderRun", ups.BufferUnderRun);
                    cmd.Parameters.AddWithValue("@underRunMethod", ups.UnderRunMethod);

                    // All 46 parameters must match the 46 placeholders in the statement. A name
                    // that is missing makes the command fail when it runs.
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
