/*
 * Checks the plugin's lifecycle through the test host. Init registers properties and actions and
 * opens the HTTP feed on port 8899, and End closes the feed and writes the cache. Settings, cached
 * telemetry and stored live laps must survive a restart. Running.Start brings a plugin up and
 * host.End shuts it down, and Start(false) is the second start that must find what the first one
 * saved. So within a test the order start, act, end, restart matters. Tests of the feed speak raw
 * HTTP over a TcpClient.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]   // the feed's port is fixed

namespace Elvezo.BrakeMarkers.Tests
{
    public class PluginTests
    {
        [Fact]
        public void InitRegistersAndListensAndEndStopsTheFeedAndSavesTheCache()
        {
            var host = Running.Start();
            Assert.True(File.Exists(Path.Combine(Running.DataDir, "log.txt")));
            // Names are compared after cutting the 19-character prefix BrakeMarkersPlugin.,
            // against an alphabetical list.
            Assert.Equal(new[] { "BeepsOn", "BrakeNow", "DistanceToBrake", "HasReference", "NextZone", "ReferenceLapTime", "ShowCountdown", "Status", "TimeToBrake", "Volume" },
                host.Manager.GetPropertyNames("BrakeMarkersPlugin.").Select(n => n.Substring(19)));
            // TriggerAction must report each of the five actions as known.
            Assert.All(new[] { "ToggleBeeps", "BeepsOn", "BeepsOff", "VolumeUp", "VolumeDown" }, a => Assert.True(host.Manager.TriggerAction("BrakeMarkersPlugin." + a)));
            Assert.StartsWith("{", Running.Get("/state"));

            host.End();
            // Once End has run, a connection to the feed port must be refused, which TcpClient
            // raises as SocketException.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 8899));
            Assert.True(File.Exists(Path.Combine(Running.DataDir, "cache.json")));
        }

        [Fact]
        public void TelemetryFileGivesTheReferenceOnCarAndTrackChange()
        {
            var host = Running.WithReference();
            try
            {
                Assert.Equal("0:44.450", host["ReferenceLapTime"]);
                Assert.Equal("Best sectors add up to 0:44.450 (best lap 0:44.450)", host["Status"]);
            }
            finally { host.End(); }
        }

        [Fact]
        public void ActionsSwitchBeepsAndStepTheVolumeAndKeepThemAcrossARestart()
        {
            var host = Running.Start();
            try
            {
                // One toggle turns beeps off, so they start on. A frame with no game name then
                // publishes BEEPS OFF as feedback.
                host.Fire("ToggleBeeps");
                Assert.False((bool)host["BeepsOn"]);
                host.Drive(1, 0, 0, game: "");
                Assert.Contains("\"fb\":\"BEEPS OFF\"", Running.Get("/state"));
                // Seven steps up must end at 100, and one step down gives 90, a step of 10.
                for (int i = 0; i < 7; i++) host.Fire("VolumeUp");
                Assert.Equal(100, host["Volume"]);
                host.Fire("VolumeDown");
                Assert.Equal(90, host["Volume"]);
            }
            finally { host.End(); }

            // The second start, passed false, must find the beeps still off and the volume at 90
            // as the first left them.
            host = Running.Start(false);
            try
            {
                Assert.False((bool)host["BeepsOn"]);
                Assert.Equal(90, host["Volume"]);
                host.Fire("ToggleBeeps");
                Assert.True((bool)host["BeepsOn"]);
            }
            finally { host.End(); }
        }

        [Fact]
        public void FeedStreamsEventsAndAnswersOtherPathsWithASnapshot()
        {
            var host = Running.Start();
            try
            {
                using (var events = new TcpClient("127.0.0.1", 8899))
                {
                    var stream = events.GetStream();
                    // A bare HTTP/1.1 request for the event stream. The 100 ms sleep lets the
                    // server take the subscriber before the frame that should produce an event is
                    // driven.
                    var get = Encoding.ASCII.GetBytes("GET /events HTTP/1.1\r\nHost: localhost\r\n\r\n");
                    stream.Write(get, 0, get.Length);
                    Thread.Sleep(100);
                    host.Drive(1, 0, 0, game: "");
                    string seen = "";
                    var buf = new byte[4096];
                    stream.ReadTimeout = 5000;
                    // got starts at 1 only to enter the loop. Reading stops on the wanted event or
                    // when Read returns 0 at end of stream, and the 5 s ReadTimeout makes a silent
                    // feed throw instead of hanging.
                    for (int got = 1; got > 0 && !seen.Contains("data: {\"status\":\"Waiting for iRacing\""); )
                        seen += Encoding.UTF8.GetString(buf, 0, got = stream.Read(buf, 0, buf.Length));
                    Assert.Contains("data: {\"status\":\"Waiting for iRacing\"", seen);
                    Assert.StartsWith("HTTP/1.1 200 OK\r\nContent-Type: text/event-stream", seen);
                }
                // Any other path, here /state, answers with a one-off JSON snapshot that starts
                // with the same status.
                Assert.StartsWith("{\"status\":\"Waiting for iRacing\",", Running.Get("/state"));
            }
            finally { host.End(); }
        }

        [Fact]
        public void SecondInitReusesTheCacheAndDropsBrokenStoredLiveLaps()
        {
            var host = Running.Start();
            Running.WriteTelemetry();
            // The file's time is set an hour back before the first Load reads it, and End then
            // saves what was read to the cache.
            var written = DateTime.UtcNow.AddHours(-1);   // an old file is cached
            File.SetLastWriteTimeUtc(Running.TelemetryFile, written);
            Running.Load(host);
            host.End();

            // unchanged name, size and time, but no laps left in it
            File.WriteAllBytes(Running.TelemetryFile, new byte[new FileInfo(Running.TelemetryFile).Length]);
            // The file is now the same length of zero bytes with the same time, so the 0:44.450
            // reference checked below can only come from the cache.
            File.SetLastWriteTimeUtc(Running.TelemetryFile, written);
            // Two stored live laps of one point each: the 15 s lap is not over 20 s and fails the
            // sanity rule, while the 50 s lap passes.
            File.WriteAllText(Path.Combine(Running.DataDir, "live-laps.json"),
                "{\"" + Telemetry.LiveKey + "\":[{\"LapTime\":15,\"Points\":[{\"Dist\":100}]},{\"LapTime\":50,\"Points\":[{\"Dist\":100}]}]}");

            host = Running.Start(false);
            try
            {
                Running.Load(host);
                Assert.Equal("0:44.450", host["ReferenceLapTime"]);
            }
            finally { host.End(); }
            // The live-laps file must have been written back without the 15 s lap.
            string live = File.ReadAllText(Path.Combine(Running.DataDir, "live-laps.json"));
            Assert.Contains("\"LapTime\":50", live);
            Assert.DoesNotContain("\"LapTime\":15", live);
        }
    }
}
