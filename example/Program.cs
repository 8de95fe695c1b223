// Does SimHub's part of running the plug-in, through the SDK stand-in in stubs/: creates it,
// sets its PluginManager, calls Init, hands it the game's data frame by frame from a frames
// file, fires the actions named there as a wheel button would, prints the properties the
// plug-in attached, and calls End.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using GameReaderCommon;
using SimHub.Plugins;

namespace Elvezo.BrakeMarkers.Example
{
    public class Host
    {
        const string Prefix = "BrakeMarkersPlugin.";
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        public readonly PluginManager Manager = new PluginManager();
        public readonly BrakeMarkersPlugin Plugin;
        double time;

        public Host()
        {
            // The SDK's AttachDelegate and AddAction register through the plug-in's PluginManager
            // property, so it is set before Init runs.
            Plugin = new BrakeMarkersPlugin { PluginManager = Manager };
            Plugin.Init(Manager);
        }

        /// <summary>
        /// Reads a property the plug-in attached by its short name; an unknown name gives null.
        /// </summary>
        public object this[string name] { get { return Manager.GetPropertyValue(Prefix + name); } }

        public void Fire(string action)
        {
            // An unknown action is only reported, and the run goes on.
            if (!Manager.TriggerAction(Prefix + action)) Console.Error.WriteLine("No action " + action);
        }

        /// <summary>
        /// One frame: time,game,car,track,lap,lapDist,trackLength,speedKmh,brake,gear,
        /// lastLapTime,inPitLane,incidents,surface,replay,spectating.
        /// </summary>
        public void Frame(string[] f)
        {
            // Expects exactly the 16 fields; numbers use the invariant culture, and a field that
            // does not parse throws and ends the run.
            time = double.Parse(f[0], Inv);
            var data = new GameData
            {
                GameRunning = f[1] != "", GameName = f[1], GameReplay = f[14] == "1",
                NewData = new StatusDataBase
                {
                    CarId = f[2], TrackIdWithConfig = f[3], CurrentLap = int.Parse(f[4], Inv),
                    TrackPositionMeters = double.Parse(f[5], Inv), TrackLength = double.Parse(f[6], Inv),
                    SpeedKmh = double.Parse(f[7], Inv), Brake = double.Parse(f[8], Inv), Gear = f[9],
                    LastLapTime = TimeSpan.FromSeconds(double.Parse(f[10], Inv)),
                    IsInPitLane = int.Parse(f[11], Inv), Spectating = f[15] == "1"
                }
            };
            // Raw telemetry values are set before DataUpdate, so the plug-in reads this frame's
            // values through the manager.
            const string raw = "DataCorePlugin.GameRawData.Telemetry.";
            Manager.SetPropertyValue(raw + "LapDist", data.NewData.TrackPositionMeters);
            // The pedal arrives as 0-100 but is stored as a fraction: 80 becomes 0.8.
            Manager.SetPropertyValue(raw + "Brake", data.NewData.Brake / 100.0);
            Manager.SetPropertyValue(raw + "PlayerCarMyIncidentCount", int.Parse(f[12], Inv));
            Manager.SetPropertyValue(raw + "PlayerTrackSurface", f[13]);
            Plugin.DataUpdate(Manager, ref data);
        }

        /// <summary>The last frame's time, then every attached property as name=value.</summary>
        public string Properties()
        {
            // Names are sorted by ordinal order and shown without the prefix, for example "12.500
            // Status=...".
            return time.ToString("0.000", Inv) + " " + string.Join(" ", Manager.GetPropertyNames(Prefix)
                .Select(n => n.Substring(Prefix.Length) + "=" + Convert.ToString(Manager.GetPropertyValue(n), Inv)).ToArray());
        }

        public void End() { Plugin.End(Manager); }

        static int Main(string[] args)
        {
            // Exit code 2 marks a wrong argument count.
            if (args.Length != 1) { Console.Error.WriteLine("usage: mono Elvezo.BrakeMarkers.Example.exe <frames file>"); return 2; }
            var host = new Host();
            var clock = Stopwatch.StartNew();
            double printed = -1;
            foreach (string line in File.ReadLines(args[0]).Select(l => l.Trim()))
            {
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // A line without a comma is an action name, and the properties are printed right
                // after firing it.
                if (line.IndexOf(',') < 0) { host.Fire(line); Console.WriteLine(host.Properties()); continue; }
                string[] f = line.Split(',');
                if (f.Length != 16) { Console.Error.WriteLine("Skipped, not 16 fields: " + line); continue; }
                // the game's time: a frame is sent when it is due
                int wait = (int)((double.Parse(f[0], Inv) - clock.Elapsed.TotalSeconds) * 1000);
                if (wait > 0) Thread.Sleep(wait);
                host.Frame(f);
                // Prints at most once per whole second of frame time: frames at 0.2, 0.9 and 1.1
                // print at 0.2 and 1.1.
                if (Math.Floor(host.time) > printed) { printed = Math.Floor(host.time); Console.WriteLine(host.Properties()); }
            }
            // One last print shows the final state before End.
            Console.WriteLine(host.Properties());
            host.End();
            return 0;
        }
    }
}
