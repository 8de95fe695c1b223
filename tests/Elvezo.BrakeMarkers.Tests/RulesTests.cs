/*
 * Exercises the plugin's pure rules without a running host: Ibt.Analyse over generated telemetry
 * files, brake point detection, sector timing, building a reference from several laps, the lap
 * sanity check and the beep's WAV encoding. Telemetry helpers build rows and write .ibt files. The
 * static methods are then called directly, and each test asserts on the values they return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Elvezo.BrakeMarkers.Tests
{
    public class RulesTests
    {
        [Fact]
        public void AnalyseKeepsOnlyCleanFinishedLapsOfFilesWithEveryChannel()
        {
            var rows = Telemetry.Drive(2000, new[] { 500.0 }, 40, 41, 42, 43, 44, 45, 46);
            rows.RemoveAll(r => r.Lap == 8);                       // lap 7 is never finished
            // middle picks a lap's first row past 1000 m, so laps 2 to 4 each get one bad row: on
            // pit road, off track, surface 0.
            Func<int, Telemetry.Row> middle = lap => rows.First(r => r.Lap == lap && r.Dist > 1000);
            middle(2).OnPitRoad = true;
            middle(3).OnTrack = false;
            middle(4).Surface = 0;
            // Incidents turn 1 from the middle of lap 5 onward, and lap 6 also gets a 50 m jump in
            // distance, so of the seven laps only lap 1 passes every rule.
            foreach (var r in rows.Where(r => r.Lap > 5 || r.Lap == 5 && r.Dist > 1000)) r.Incidents = 1;
            middle(6).Dist += 50;
            string path = Path.Combine(Path.GetTempPath(), "brakemarkers-rules.ibt");
            Telemetry.WriteIbt(path, rows, new[] { 0.0, 0.5 });

            // Lap 1 takes about 50 s, half of it in the first sector, and its one brake point
            // lands at 498–499 m for the marker at 500 m.
            var lap1 = Assert.Single(Ibt.Analyse(path));
            Assert.InRange(lap1.LapTime, 49.99, 50.02);
            Assert.Equal(Telemetry.Car, lap1.Car);
            Assert.Equal(Telemetry.Track, lap1.Track);
            Assert.Equal(new[] { 0.0, 0.5 }, lap1.Sectors);
            Assert.InRange(lap1.SectorTimes[0], 24.99, 25.01);
            Assert.InRange(Assert.Single(lap1.Points).Dist, 498, 499);

            // Written again without the Gear channel, the same rows yield no laps at all.
            Telemetry.WriteIbt(path, rows, new[] { 0.0, 0.5 }, "Gear");
            Assert.Empty(Ibt.Analyse(path));
        }

        [Fact]
        public void DetectMovesTheOnsetBackMergesPressesWithin60mAndTakesMinimumSpeedAfterRelease()
        {
            // One sample per metre, speed 200, gear 4, and T = d / 50 s.
            var s = Enumerable.Range(0, 1000).Select(d => new Sample { D = d, S = 200, G = 4, T = d / 50.0 }).ToList();
            // 1 is under the 2 % threshold, so the onset moves back from the firm press at 102
            // only as far as 100, not 99.
            s[99].B = 1;
            s[100].B = s[101].B = 5;                               // onset above 2 %
            for (int d = 102; d <= 140; d++) { s[d].B = 50; s[d].S = 150; }
            for (int d = 141; d <= 150; d++) s[d].S = 70;          // still slowing after release
            s[210].S = 60;                                         // beyond 60 samples after release
            for (int d = 180; d <= 190; d++) s[d].B = 50;          // re-press 39 m after the zone
            for (int d = 400; d <= 420; d++) s[d].B = 40;

            // Only 100 and 400 are expected, since the press at 180–190 merges into the first
            // zone. Entry is the 200 at onset, Peak is the 50 press, and MinSpeed is the 70 after
            // release rather than the later 60.
            var pts = BrakeMarkersPlugin.Detect(s);
            Assert.Equal(new double[] { 100, 400 }, pts.Select(p => p.Dist));
            Assert.Equal(200, pts[0].Entry);
            Assert.Equal(50, pts[0].Peak);
            Assert.Equal(70, pts[0].MinSpeed);
            Assert.Equal(4, pts[0].Gear);
        }

        [Fact]
        public void SectorTimesInterpolateBoundariesAndFallBackToAShareOfTheLap()
        {
            // 20 m/s, sampled every 10 m up to 795 m of a 1000 m lap of 100 s
            var s = Enumerable.Range(0, 80).Select(k => new Sample { D = 5 + 10 * k, T = (5 + 10 * k) / 20.0 }).ToList();
            // Boundaries sit at 0, 500 and 900 m. 500 m lies between the samples at 495 m (24.75
            // s) and 505 m (25.25 s) and interpolates to 25 s. 900 m is past the last sample at
            // 795 m, so its time falls back to 0.9 × 100 = 90 s, giving 90 − 25 = 65 s and 100 −
            // 90 = 10 s.
            var times = BrakeMarkersPlugin.SectorTimesOf(s, new[] { 0.0, 0.5, 0.9 }, 1000, 100);
            Assert.Equal(new[] { 25.0, 65.0, 10.0 }, times.Select(t => Math.Round(t, 6)));
        }

        /// <summary>
        /// Builds a 2000 m lap with sectors starting at 0 and 1000 m. Gear is 3 only for lap A and
        /// 2 otherwise, so a reference point's gear shows which lap it came from.
        /// </summary>
        static LapResult Lap(string when, double time, double[] sectors, params double[] points)
        {
            return new LapResult
            {
                When = when, LapTime = time, LapLength = 2000, Sectors = new[] { 0.0, 0.5 }, SectorTimes = sectors,
                Points = points.Select(d => new BrakePoint { Dist = d, Gear = when == "A" ? 3 : 2 }).ToList()
            };
        }

        [Fact]
        public void ReferenceTakesEachPointFromItsSectorsFastestLapWithin100mAndAddsUpTheBestSectors()
        {
            var a = Lap("A", 60.0, new[] { 30.2, 29.8 }, 500, 1500);   // fastest lap
            var b = Lap("B", 60.1, new[] { 30.0, 29.6 }, 520, 1700);   // fastest in both sectors
            // Both best sectors, 30.0 and 29.6, are B's, adding up to 59.6, while A's 60.0 is the
            // best whole lap. The points follow A: 500 takes B's 520, within 100 m, but B's 1700
            // is 200 m from 1500, so A keeps its own point, tagged with A's S2 time.
            var r = BrakeMarkersPlugin.BuildReference(new List<LapResult> { b, a });

            Assert.Equal(59.6, r.LapTime, 6);
            Assert.Equal(60.0, r.BestLap);
            Assert.Equal(new double[] { 520, 1500 }, r.Points.Select(p => p.Dist));
            Assert.Equal(new[] { 2, 3 }, r.Points.Select(p => p.Gear));
            Assert.Equal(new[] { 1, 2 }, r.Points.Select(p => p.Sector));
            Assert.Equal("S2 29.800 (A)", r.Points[1].From);
            // A 15 s lap is not sane, which leaves nothing to build from.
            Assert.Null(BrakeMarkersPlugin.BuildReference(new List<LapResult> { Lap("C", 15, null, 500) }));
            // an older stored lap without sector times is the fastest, and no winner is near 1000 m
            var d = BrakeMarkersPlugin.BuildReference(new List<LapResult> { b, a, Lap("D", 59.0, null, 500, 1000) });
            // D has no sector times, so its 29.500 is its 59.0 s times the 0.5 share of S2,
            // quicker than B's 29.6, and D's 1000 m point is kept.
            Assert.Equal("S2 29.500 (D)", d.Points[1].From);
        }

        [Theory]
        [InlineData(20.0, null, false)]
        [InlineData(60.0, null, true)]
        [InlineData(60.0, "30,30.5", true)]
        [InlineData(60.0, "59.5,0.9", false)]
        [InlineData(60.0, "30,31", false)]
        public void SaneLapsAreLongerThan20sWithRealSectorsAddingUpToTheLap(double time, string sectors, bool sane)
        {
            // 20 s is not over 20 s, and no sectors pass on lap time alone. 30 + 30.5 is 0.5 off
            // 60 and passes, while 30 + 31 is 1 off and fails. 59.5 + 0.9 is only 0.4 off yet
            // fails, so a sector that short does not count as real.
            var lap = new LapResult { LapTime = time, SectorTimes = sectors == null ? null : sectors.Split(',').Select(double.Parse).ToArray() };
            Assert.Equal(sane, BrakeMarkersPlugin.IsSane(lap));
        }

        [Fact]
        public void BeeperToneIsAMonoPcmWaveAtTheVolumesAmplitude()
        {
            byte[] w = Beeper.Tone(Beeper.CountHz, Beeper.CountMs, Beeper.Amp(50));
            // n is the sample count at 44100 Hz over CountMs, and each 16-bit mono sample takes 2
            // bytes after the 44-byte header.
            int n = 44100 * Beeper.CountMs / 1000;
            Assert.Equal("RIFF", Encoding.ASCII.GetString(w, 0, 4));
            Assert.Equal("WAVEfmt ", Encoding.ASCII.GetString(w, 8, 8));
            Assert.Equal(44 + 2 * n, w.Length);
            // Offset 4 holds the RIFF size, the whole length less its 8-byte tag and size, and
            // offset 40 holds the data size.
            Assert.Equal(w.Length - 8, BitConverter.ToInt32(w, 4));
            Assert.Equal(2 * n, BitConverter.ToInt32(w, 40));
            // The peak is the largest absolute sample, and the samples may miss the sine's exact
            // crest, so the range reaches below 8000.
            int peak = Enumerable.Range(0, n).Max(k => Math.Abs((int)BitConverter.ToInt16(w, 44 + 2 * k)));
            Assert.InRange(peak, 7900, 8000);                     // 0.5² × 32000
        }
    }
}
