/*
 * Drives a running plugin frame by frame through the test host and checks the brake countdown, the
 * feedback on a late press, the conditions that silence the countdown, and how a live lap becomes
 * the reference. Each test gets a host from Running and feeds it frames with Drive. It then reads
 * published properties by name, and always calls End in finally so the next test can start its own
 * plugin.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace Elvezo.BrakeMarkers.Tests
{
    public class DrivingTests
    {
        [Fact]
        public void CountdownRunsToEachPointAndBrakingLateGivesFeedback()
        {
            var host = Running.WithReference();   // points at 498 m and 1398 m
            try
            {
                host.Drive(1, 300, 180);   // 198 m at 50 m/s
                Assert.False((bool)host["ShowCountdown"]);
                // At 400 m the point at 498 m is 98 m away, and 98 / 50 m/s gives the 1.96 s
                // expected below.
                host.Drive(1, 400, 180);
                Assert.True((bool)host["ShowCountdown"]);
                Assert.Equal(98, (double)host["DistanceToBrake"], 6);
                Assert.Equal(1.96, (double)host["TimeToBrake"], 6);
                Assert.Equal(1, host["NextZone"]);
                Assert.False((bool)host["BrakeNow"]);
                // 500 m is past the 498 m point, so BrakeNow switches on.
                host.Drive(1, 500, 180);
                Assert.True((bool)host["BrakeNow"]);

                Thread.Sleep(40);
                // The press at 510 m with brake input 60 is 510 − 498 = 12 m past the point, which
                // shows as 12 m LATER, and pressing ends the countdown.
                host.Drive(1, 510, 150, 60);
                Assert.Contains("\"fb\":\"12 m LATER\"", Running.Get("/state"));
                Assert.False((bool)host["ShowCountdown"]);

                // Off the brake at 1300 m, the next point is the second one at 1398 m, 98 m ahead,
                // so the countdown returns for zone 2.
                host.Drive(1, 1300, 180, 0);
                Assert.Equal(2, host["NextZone"]);
                Assert.True((bool)host["ShowCountdown"]);
            }
            finally { host.End(); }
        }

        [Fact]
        public void CountdownIsOffInPitsReplaysSpectatingBelow20KmhAndOutsideIRacingAndWrapsToTheNextLap()
        {
            var host = Running.WithReference();
            try
            {
                // Each entry silences the countdown one way: the three flag strings each set one
                // field to 1, kmh drives at 19 km/h and game passes an empty game name. off.Length
                // > 4 picks out the strings, since kmh and game are shorter, and the others use
                // all-zero flags.
                foreach (var off in new[] { "0,1,0,3,0,0", "0,0,0,3,1,0", "0,0,0,3,0,1", "kmh", "game" })
                {
                    host.Drive(1, 495, off == "kmh" ? 19 : 180, 0, off.Length > 4 ? off : "0,0,0,3,0,0", off == "game" ? "" : "IRacing");
                    Assert.False((bool)host["ShowCountdown"], off);
                    // A normal frame right after must bring the countdown back, so no off state
                    // may stick.
                    host.Drive(1, 495, 180);
                    Assert.True((bool)host["ShowCountdown"], off);
                }

                host.Drive(1, 1950, 180);   // past the last point: the first of the next lap
                Assert.Equal(1, host["NextZone"]);
                // The expected distance counts the lap as 1999.5 m: 1999.5 − 1950 + 498 = 547.5 m.
                Assert.Equal(498 + 1999.5 - 1950, (double)host["DistanceToBrake"], 6);
            }
            finally { host.End(); }
        }

        [Fact]
        public void CleanLiveLapBecomesTheReferenceAndALapWithAnIncidentOrOfAnotherTrackIsThrownAway()
        {
            var host = Running.Start();
            try
            {
                // lap 1 (20.5 s) is clean on another track, which changes at the line before the
                // game reports the lap's time; lap 2 (20.5 s) has an incident, lap 3 (21.5 s) is
                // clean; braking at 400 m
                var clock = Stopwatch.StartNew();
                // ends holds when each lap ends in seconds, and reported holds the last-lap time
                // the game shows during each lap; the short lap 4 only exists so lap 3 crosses the
                // line.
                double[] ends = { 20.5, 41.0, 62.5, 63.0 }, reported = { 0, 20.5, 20.5, 21.5 };
                // Frames come 60 per second up to 63 s, paced against the stopwatch so the plugin
                // sees real time, which makes the test last about a minute.
                for (int k = 0; k / 60.0 < ends[3]; k++)
                {
                    double t = k / 60.0;
                    // lap is one plus the lap ends already passed; at t = 30 that is lap 2, and
                    // dist = 2000 × 9.5 / 20.5 ≈ 927 m.
                    int lap = 1 + ends.Count(e => t >= e);
                    double start = lap == 1 ? 0 : ends[lap - 2], dist = 2000 * (t - start) / (ends[lap - 1] - start);
                    // the game reports a lap's time a few frames after the line
                    double last = reported[Math.Max(0, lap - (t - start < 0.1 ? 2 : 1))];
                    int wait = (int)((t - clock.Elapsed.TotalSeconds) * 1000);
                    if (wait > 0) Thread.Sleep(wait);
                    // Braking at 400–460 m gives one point per lap. Incidents turn 1 at 30 s,
                    // inside lap 2, and stay 1. The track reads othertrack for lap 1 and the first
                    // 0.05 s of lap 2, before the 0.1 s delay of the reported time ends.
                    host.Drive(lap, dist, 170, dist >= 400 && dist < 460 ? 80 : 0,
                        string.Format(CultureInfo.InvariantCulture, "{0},0,{1},3,0,0", last, t < 30 ? 0 : 1),
                        track: lap == 1 || lap == 2 && t - start < 0.05 ? "othertrack" : Telemetry.Track);
                }
                // The status is polled until it leaves the no-lap message, and only the 21.5 s lap
                // 3 may have been saved.
                Assert.True(Running.WaitFor(() => (string)host["Status"] != "No clean lap saved for this car here yet"));
                Assert.Equal("New best lap - sectors add up to 0:21.500", host["Status"]);
                Assert.True((bool)host["HasReference"]);
            }
            finally { host.End(); }
            // After End the stored live laps for this car and track must hold exactly that one
            // lap.
            var live = new JavaScriptSerializer().Deserialize<Dictionary<string, List<LapResult>>>(File.ReadAllText(Path.Combine(Running.DataDir, "live-laps.json")));
            Assert.Equal(21.5, Assert.Single(live[Telemetry.LiveKey]).LapTime);
        }
    }
}
