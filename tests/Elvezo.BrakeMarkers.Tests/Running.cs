using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using Elvezo.BrakeMarkers.Example;
using Xunit;

namespace Elvezo.BrakeMarkers.Tests
{
    /// <summary>Runs the plug-in through the example host, as SimHub does.</summary>
    public static class Running
    {
        public static string DataDir
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PluginsData", "Common", "elvezoBrakeMarkers"); }
        }

        public static string TelemetryFile
        {
            get { return Path.Combine(Telemetry.Folder, Telemetry.Car + "_" + Telemetry.TrackName + " 2026-12-15.ibt"); }
        }

        /// <summary>Empties the data and telemetry folders, then starts the host and waits for its feed.</summary>
        public static Host Start(bool clean = true)
        {
            if (clean)
                foreach (var dir in new[] { DataDir, Telemetry.Folder })
                    if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(Telemetry.Folder);
            // no sound device here: ALSA's null device takes the beeps, where Mono's player would spin
            File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".asoundrc"), "pcm.!default { type null }\n");
            var host = new Host();
            Assert.True(WaitFor(() => { try { Get("/"); return true; } catch (WebException) { return false; } }), "the feed does not answer");
            return host;
        }

        /// <summary>
        /// Lap 1 at 37.5 m/s and lap 2 at 45 m/s (44.45 s) on a 2000 m track, braking points at
        /// 498 m and 1398 m, as a telemetry file.
        /// </summary>
        public static void WriteTelemetry()
        {
            Telemetry.WriteIbt(TelemetryFile, Telemetry.Drive(2000, new[] { 500.0, 1400.0 }, 37.5, 45), new[] { 0.0, 0.5 });
        }

        /// <summary>Sends the first frame on the test car and track, and waits for a reference.</summary>
        public static void Load(Host host)
        {
            host.Drive(1, 0, 0);
            WaitFor(() => (bool)host["HasReference"]);
        }

        public static Host WithReference()
        {
            var host = Start();
            WriteTelemetry();
            Load(host);
            Assert.True((bool)host["HasReference"], "no reference");
            // Mono's sound player crashes when two tones overlap, as a test's frames make them
            host.Fire("BeepsOff");
            return host;
        }

        /// <summary>
        /// One frame on the test car, on the test track unless another is given; tail is lastLapTime,inPitLane,incidents,surface,replay,spectating.
        /// </summary>
        public static void Drive(this Host host, int lap, double dist, double kmh, double brake = 0, string tail = "0,0,0,3,0,0", string game = "IRacing", string track = Telemetry.Track)
        {
            host.Frame(string.Format(CultureInfo.InvariantCulture, "0,{0},{1},{2},{3},{4},2000,{5},{6},4,{7}",
                game, Telemetry.Car, track, lap, dist, kmh, brake, tail).Split(','));
        }

        public static string Get(string path)
        {
            using (var web = new WebClient()) return web.DownloadString("http://127.0.0.1:8899" + path);
        }

        public static bool WaitFor(Func<bool> done)
        {
            for (int i = 0; i < 200 && !done(); i++) Thread.Sleep(50);
            return done();
        }
    }
}
