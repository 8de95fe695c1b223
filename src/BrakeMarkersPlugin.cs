/*
 * Finds braking points for the current iRacing car and track and counts the driver down to each
 * one. Reference laps come from iRacing telemetry files (read by Ibt.Analyse and cached on disk)
 * and from laps recorded live in RecordLive. BuildReference stitches these into one reference,
 * taking each sector's points from the lap that was fastest in that sector. On every game frame
 * DataUpdate sets the countdown, beep and early/late feedback state, and Publish turns that state
 * into JSON. The JSON is exposed as SimHub properties and on a loopback HTTP port, as a one-off
 * snapshot or as a server-sent event stream fed by PushLoop. The game thread, the load worker and
 * the socket threads share state through volatile fields and locks on gate, curLaps and clients,
 * and Init must run before DataUpdate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Controls;
using System.Windows.Media;
using GameReaderCommon;
using SimHub.Plugins;

namespace Elvezo.BrakeMarkers
{
    /// <summary>
    /// One settings control serves both settings interfaces, and it reads and writes volume and
    /// beeps through the public members below.
    /// </summary>
    [PluginName("Elvezo Brake Markers")]
    [PluginDescription("Countdown to your braking points, taken from your fastest clean lap on this car + track")]
    [PluginAuthor("elvezo")]
    public class BrakeMarkersPlugin : IDataPlugin, IWPFSettingsV2, IWPFSettings
    {
        // ---------------- tunables ----------------
        const double WarnSeconds = 3.0;           // countdown shown from 3 s out
        /// <summary>
        /// Brake pressure, on the 0-100 scale DataUpdate works in, at or above which the driver
        /// counts as braking. Detect uses the same threshold to start a braking zone, so live
        /// feedback and stored points agree.
        /// </summary>
        const double BrakeOn = 15.0;
        /// <summary>
        /// Loopback port for the overlay feed, used both for the JSON snapshot and for the /events
        /// stream.
        /// </summary>
        const int Port = 8899;
        /// <summary>
        /// Part of every cache key, so changing it makes every stored file entry miss and be
        /// analysed again.
        /// </summary>
        const string CacheVersion = "v2";

        /// <summary>
        /// Both paths are set in Init, and Log and the cache methods depend on them.
        /// </summary>
        string dataDir;
        string logPath;
        /// <summary>
        /// Guards cache and liveLaps, which the game thread, the load worker and SaveCache all
        /// touch.
        /// </summary>
        readonly object gate = new object();
        /// <summary>
        /// Keyed by telemetry file name; CacheEntry.Key records version, name, size and write time
        /// so a changed file is noticed.
        /// </summary>
        Dictionary<string, CacheEntry> cache = new Dictionary<string, CacheEntry>();
        /// <summary>
        /// Keyed "car|track"; each list holds only what Prune keeps.
        /// </summary>
        Dictionary<string, List<LapResult>> liveLaps = new Dictionary<string, List<LapResult>>();

        /// <summary>
        /// Replaced as a whole by StartLoad. Code that adds to it also locks the list itself,
        /// because BuildReference locks the same list while filtering it.
        /// </summary>
        volatile List<LapResult> curLaps = null;   // everything we know for the current car+track
        /// <summary>
        /// Readers copy this into a local before use, since the load worker or a finished lap can
        /// swap it mid-frame.
        /// </summary>
        volatile LapResult reference = null;
        volatile string status = "Waiting for iRacing";
        /// <summary>
        /// Bumped by each StartLoad; a load worker that sees a different value stops, so only the
        /// newest car/track load publishes.
        /// </summary>
        int loadGen;
        /// <summary>
        /// Monotonic clock; sample times are seconds since the plugin started and are used to spot
        /// gaps between frames.
        /// </summary>
        Stopwatch clock = Stopwatch.StartNew();

        // lap being recorded now, tagged with lap boundaries
        List<Sample> liveLap = new List<Sample>();
        /// <summary>
        /// -1 means no lap is open yet, so the next lap change only opens one.
        /// </summary>
        int liveLapNo = -1;
        /// <summary>
        /// Once set, the lap in progress is never handed on as pending when it ends.
        /// </summary>
        bool liveDirty;
        /// <summary>
        /// -1 until the first reading, so the first incident count seen never marks a lap dirty.
        /// </summary>
        int lastInc = -1;
        List<Sample> pendingLap;          // a finished lap waiting for the game to report its time
        /// <summary>
        /// The game's last lap time at the moment the lap ended; a change from this value shows the
        /// new time has been posted.
        /// </summary>
        TimeSpan pendingPrevTime;
        DateTime pendingAt;
        string curCar = "", curTrack = "";

        // ---------------- countdown state ----------------
        public double DistToBrake;
        /// <summary>
        /// Countdown outputs written by DataUpdate each frame and read by the SimHub delegates and
        /// by Publish on the same thread.
        /// </summary>
        public double TimeToBrake;
        public bool ShowCountdown;
        public bool BrakeNow;
        public int NextIndex;

        // ---------------- feedback ----------------
        double lastDist = -1;
        /// <summary>
        /// Previous frame's brake state, so feedback fires only on the frame braking starts.
        /// </summary>
        bool wasBraking;
        /// <summary>
        /// Sized to the reference point count; it is rebuilt when that count changes, on a lap wrap
        /// and when a new reference is set.
        /// </summary>
        bool[] consumed = new bool[0];            // reference points already reacted to
        /// <summary>
        /// Publish shows this text for 2.5 s after feedbackAt.
        /// </summary>
        string feedback = "";
        DateTime feedbackAt = DateTime.MinValue;

        // ---------------- beeps ----------------
        volatile bool beepsOn = true;
        /// <summary>
        /// Also persisted in volume.txt and pushed to Beeper whenever it changes.
        /// </summary>
        volatile int volumePct = Beeper.DefaultPercent;
        int beepIdx = -1;
        int beepLast = 4;          // last beep played: 0 = BRAKE, 1..3 = count, 4 = silent
        /// <summary>
        /// Throttles preview beeps in SetVolume.
        /// </summary>
        DateTime lastPreview = DateTime.MinValue;

        // ---------------- output ----------------
        TcpListener listener;
        /// <summary>
        /// Both background loops exit once this is false.
        /// </summary>
        volatile bool running;
        /// <summary>
        /// Swapped as a whole string, so the push and HTTP threads read either the old snapshot or
        /// the new one, never a partial one.
        /// </summary>
        volatile string stateJson = "{}";
        DateTime lastPublish = DateTime.MinValue;
        /// <summary>
        /// Open event-stream connections; every access locks the list itself.
        /// </summary>
        readonly List<NetworkStream> clients = new List<NetworkStream>();

        /// <summary>
        /// Failures, including a call before Init sets logPath, are swallowed so logging can never
        /// break a frame.
        /// </summary>
        void Log(string s)
        {
            try { File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + s + "\r\n"); }
            catch { }
        }

        // ------------------------------------------------------------------
        public PluginManager PluginManager { get; set; }

        /// <summary>
        /// Sets up the data folder before LoadCache and the volume file are read, then registers
        /// properties and actions, and finally starts the server threads.
        /// </summary>
        public void Init(PluginManager pm)
        {
            dataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PluginsData", "Common", "elvezoBrakeMarkers");
            Directory.CreateDirectory(dataDir);
            logPath = Path.Combine(dataDir, "log.txt");

            Log("Init");
            LoadCache();

            // Each delegate reads the field when SimHub polls it, so it always reflects the latest
            // frame.
            this.AttachDelegate("HasReference", () => reference != null && reference.Points.Count > 0);
            this.AttachDelegate("Status", () => status);
            this.AttachDelegate("ReferenceLapTime", () => reference == null ? "" : FmtLap(reference.LapTime));
            this.AttachDelegate("DistanceToBrake", () => DistToBrake);
            this.AttachDelegate("TimeToBrake", () => TimeToBrake);
            this.AttachDelegate("ShowCountdown", () => ShowCountdown);
            this.AttachDelegate("BrakeNow", () => BrakeNow);
            // Zones are reported one-based to match the overlay's "zone" field.
            this.AttachDelegate("NextZone", () => NextIndex + 1);
            this.AttachDelegate("BeepsOn", () => beepsOn);
            // Beeps are on unless the flag file exists; SetBeeps creates or deletes it.
            beepsOn = !File.Exists(Path.Combine(dataDir, "beeps-off.flag"));
            this.AddAction("ToggleBeeps", (a, b) => SetBeeps(!beepsOn));
            this.AddAction("BeepsOn", (a, b) => SetBeeps(true));
            this.AddAction("BeepsOff", (a, b) => SetBeeps(false));

            this.AttachDelegate("Volume", () => volumePct);
            volumePct = LoadVolume();
            // Each action steps by 10 points and SetVolume clamps the result, e.g. 95 goes up to
            // 100 and 5 goes down to 0, and each press plays a preview beep.
            this.AddAction("VolumeUp", (a, b) => SetVolume(volumePct + 10, true));
            this.AddAction("VolumeDown", (a, b) => SetVolume(volumePct - 10, true));
            try { Beeper.SetPercent(volumePct); } catch (Exception e) { Log("Beeper init failed: " + e.Message); }
            Log("Beeps " + (beepsOn ? "on" : "off") + ", volume " + volumePct + " %");

            // Set before the threads start so their loops do not exit at once.
            running = true;
            new Thread(ServerLoop) { IsBackground = true, Name = "BrakeMarkersHttp" }.Start();
            new Thread(PushLoop) { IsBackground = true, Name = "BrakeMarkersPush" }.Start();
        }

        public void End(PluginManager pm)
        {
            // Clearing running first means the exception listener.Stop causes inside
            // AcceptTcpClient is not logged; PushLoop exits on its next wake-up.
            running = false;
            try { if (listener != null) listener.Stop(); } catch { }
            lock (clients) { foreach (var c in clients) try { c.Close(); } catch { } clients.Clear(); }
            SaveCache();
        }

        /// <summary>
        /// Persists the choice through the flag file and flashes a confirmation on the overlay via
        /// feedback.
        /// </summary>
        void SetBeeps(bool on)
        {
            beepsOn = on;
            string flag = Path.Combine(dataDir, "beeps-off.flag");
            try { if (on) File.Delete(flag); else File.WriteAllText(flag, "beeps off"); } catch { }
            feedback = on ? "BEEPS ON" : "BEEPS OFF";
            feedbackAt = DateTime.Now;
            Log("Beeps " + (on ? "on" : "off"));
        }

        string VolumePath => Path.Combine(dataDir, "volume.txt");

        /// <summary>
        /// A missing or unparsable file gives the default; a stored value outside 0-100 is clamped,
        /// e.g. 140 becomes 100.
        /// </summary>
        int LoadVolume()
        {
            try
            {
                int v;
                if (File.Exists(VolumePath) && int.TryParse(File.ReadAllText(VolumePath).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                    return Math.Max(0, Math.Min(100, v));
            }
            catch { }
            return Beeper.DefaultPercent;
        }

        /// <summary>
        /// Clamps to 0-100 and always reapplies Beeper. The file, feedback and log are written only
        /// when the value actually changed. preview plays one Count beep, at most once per 200 ms.
        /// </summary>
        public void SetVolume(int pct, bool preview)
        {
            pct = Math.Max(0, Math.Min(100, pct));
            bool changed = pct != volumePct;
            volumePct = pct;
            try { Beeper.SetPercent(pct); } catch (Exception e) { Log("Volume change failed: " + e.Message); }
            if (changed)
            {
                try { File.WriteAllText(VolumePath, pct.ToString(CultureInfo.InvariantCulture)); } catch { }
                feedback = "VOLUME " + pct + "%";
                feedbackAt = DateTime.Now;
                Log("Volume " + pct + " %");
            }
            if (preview && (DateTime.Now - lastPreview).TotalMilliseconds > 200)   // don't buzz during a fast drag
            {
                lastPreview = DateTime.Now;
                Beeper.Count();
            }
        }

        /// <summary>
        /// Read by the settings control; changes go through SetVolume.
        /// </summary>
        public int VolumePercent { get { return volumePct; } }   // for the settings slider

        /// <summary>
        /// Setting this goes through SetBeeps, so the flag file and feedback stay in step.
        /// </summary>
        public bool BeepsEnabled { get { return beepsOn; } set { SetBeeps(value); } }

        public string StatusText { get { return status; } }  // for settings window
        public ImageSource PictureIcon { get { return null; } }
        public string LeftMenuTitle { get { return "Brake Markers"; } }
        /// <summary>
        /// A new settings control is made on each call, bound to this plugin instance.
        /// </summary>
        public Control GetWPFSettingsControl(PluginManager pluginManager) { return new BrakeMarkersSettings(this); }

        /// <summary>
        /// Buckets the time to the point into whole seconds and beeps once as each bucket is
        /// entered. For example, 2.4 s gives 3, 0.8 s gives 1, BrakeNow gives 0, and over 3 s gives
        /// 4, which is silent.
        /// </summary>
        void UpdateBeeps(int idx, bool armed)
        {
            // Disarming forgets the zone, so it counts as new once re-armed; with beeps off the
            // zone is kept, so turning them back on does not replay the count.
            if (!armed || !beepsOn) { if (!armed) beepIdx = -1; return; }
            int sec = BrakeNow ? 0 : TimeToBrake <= 1.0 ? 1 : TimeToBrake <= 2.0 ? 2 : TimeToBrake <= 3.0 ? 3 : 4;
            // Entering a zone at 2.4 s sets beepLast to 4, so the 3 beep plays at once; entering
            // above 3 s stays silent until it drops to 3.
            if (idx != beepIdx) { beepIdx = idx; beepLast = sec == 4 ? 4 : sec + 1; }   // new zone: nothing played yet
            if (sec < beepLast)                                  // only ever moves forwards, so never stutters
            {
                beepLast = sec;
                if (sec == 0) Beeper.Brake(); else Beeper.Count();
            }
        }

        /// <summary>
        /// Formats seconds as m:ss.fff, e.g. 83.456 gives "1:23.456"; zero or negative gives an
        /// empty string.
        /// </summary>
        static string FmtLap(double s)
        {
            if (s <= 0) return "";
            int m = (int)(s / 60);
            return m + ":" + (s - m * 60).ToString("00.000", CultureInfo.InvariantCulture);
        }

        // ------------------------------------------------------------------
        // where iRacing keeps its telemetry files: the Documents folder, plus
        // the profile's own Documents folder if that is a different place.
        static IEnumerable<string> TelemetryDirs()
        {
            // SpecialFolder.Personal is the Documents folder; the second path is Documents under
            // the user profile.
            string docs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "iRacing", "telemetry");
            string user = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents", "iRacing", "telemetry");
            var dirs = new List<string>();
            if (Directory.Exists(docs)) dirs.Add(docs);
            // Full paths are compared ignoring case so the same folder is never scanned twice.
            if (Directory.Exists(user) && !string.Equals(Path.GetFullPath(docs), Path.GetFullPath(user), StringComparison.OrdinalIgnoreCase))
                dirs.Add(user);
            return dirs;
        }

        // ------------------------------------------------------------------
        public void DataUpdate(PluginManager pm, ref GameData data)
        {
            // Outside a live iRacing session the countdown and beeps are cleared and an idle state
            // is still published.
            if (!data.GameRunning || data.NewData == null || data.GameName != "IRacing")
            {
                ShowCountdown = false;
                BrakeNow = false;
                UpdateBeeps(-1, false);
                status = "Waiting for iRacing";
                Publish(false);
                return;
            }

            var d = data.NewData;
            // Null ids become empty strings, which StartLoad treats as "waiting for car/track".
            string car = d.CarId ?? "", track = d.TrackIdWithConfig ?? "";

            if (car != curCar || track != curTrack)
            {
                curCar = car; curTrack = track;
                Log($"Car/track changed: '{car}' / '{track}'");
                StartLoad(car, track);
                // Samples from the old car and track are dropped, with a finished lap still waiting
                // for its time. With liveLapNo at -1, the next lap number seen only opens a lap and
                // never finishes one.
                liveLap.Clear(); liveLapNo = -1; pendingLap = null;
            }

            double dist = d.TrackPositionMeters;
            // Raw LapDist from iRacing is preferred when present; any failure keeps
            // TrackPositionMeters.
            try { var v = pm.GetPropertyValue("DataCorePlugin.GameRawData.Telemetry.LapDist"); if (v != null) dist = Convert.ToDouble(v); } catch { }
            double speed = d.SpeedKmh;
            double brake = d.Brake;      // 0-100
            // The raw value is multiplied by 100 to match the 0-100 scale of d.Brake.
            try { var v = pm.GetPropertyValue("DataCorePlugin.GameRawData.Telemetry.Brake"); if (v != null) brake = Convert.ToDouble(v) * 100.0; } catch { }
            // A non-numeric gear leaves 0.
            int gear; int.TryParse(d.Gear, out gear);

            // Recording runs before the countdown checks, so laps are still captured while no
            // reference exists.
            RecordLive(pm, d, dist, speed, brake, gear);

            var bp = reference;
            // No countdown in replays, while spectating, in the pit lane, under 20 km/h or without
            // braking points.
            if (data.GameReplay || d.Spectating || bp == null || bp.Points.Count == 0 || d.IsInPitLane != 0 || speed < 20)
            {
                ShowCountdown = false;
                BrakeNow = false;
                UpdateBeeps(-1, false);
                Publish(false);
                return;
            }

            var pts = bp.Points;
            // Lap length comes from the reference if over 100 m, else from the game, else 0, which
            // disables the wrap to the next lap's first point.
            double lap = bp.LapLength > 100 ? bp.LapLength : d.TrackLength > 100 ? d.TrackLength : 0;

            // reset consumed flags if the car went back to the start
            if (consumed.Length != pts.Count) consumed = new bool[pts.Count];
            // A drop of more than 200 m counts as a new lap: last 5100 m, now 20 m, so every point
            // becomes live again.
            if (lastDist >= 0 && dist + 200 < lastDist)     // lap wrap (or pit/teleport back)
            {
                consumed = new bool[pts.Count];
                beepIdx = -1;
            }
            lastDist = dist;

            // next reference point ahead of us (or up to 40 m behind)
            int idx = -1; double ahead = 0;
            // Points are in lap order, so the first one less than 40 m behind is the next target.
            // With points at 300 and 1200 m, 330 m gives point 0 at -30 m; 350 m gives point 1 at
            // 850 m.
            for (int i = 0; i < pts.Count; i++)
            {
                double a = pts[i].Dist - dist;
                if (a > -40) { idx = i; ahead = a; break; }
            }
            // With a 5000 m lap, point 0 at 300 m and the car at 4900 m, ahead is 300 + 5000 -
            // 4900 = 400 m.
            if (idx < 0 && lap > 0) // past the last point: the first one on the next lap
                 { idx = 0; ahead = pts[0].Dist + lap - dist; }
            if (idx < 0) { ShowCountdown = false; BrakeNow = false; UpdateBeeps(-1, false); Publish(false); return; }

            // Same threshold Detect uses, so live braking is judged against points found the same
            // way.
            bool braking = brake >= BrakeOn;

            // feedback: compare our braking start against the nearest reference point
            if (braking && !wasBraking)
            {
                // The first unconsumed point within 120 m either side is judged and marked
                // consumed, so it gives feedback once per lap and its countdown stops. Reference
                // at 300 m and braking at 312 m gives "12 m LATER".
                for (int i = 0; i < pts.Count; i++)
                {
                    double diff = dist - pts[i].Dist;
                    if (!consumed[i] && diff > -120 && diff < 120)
                    {
                        consumed[i] = true;
                        int m = (int)Math.Round(diff);
                        feedback = m == 0 ? "ON THE MARK" : (m > 0 ? m + " m LATER" : (-m) + " m EARLIER");
                        feedbackAt = DateTime.Now;
                        break;
                    }
                }
            }
            wasBraking = braking;

            // Speed is floored at 1 km/h so the division cannot blow up; at 180 km/h (50 m/s) a
            // point 100 m ahead is 2 s away.
            double mps = Math.Max(speed, 1) / 3.6;
            NextIndex = idx;
            DistToBrake = ahead;
            TimeToBrake = ahead / mps;
            // Set once the point is reached or passed by up to 40 m and not yet braked for.
            BrakeNow = ahead <= 0 && !consumed[idx];
            // BrakeNow keeps the countdown visible even though TimeToBrake is then zero or
            // negative.
            ShowCountdown = (TimeToBrake <= WarnSeconds && !consumed[idx]) || BrakeNow;
            UpdateBeeps(idx, !consumed[idx]);

            Publish(true);
        }

        // ------------------------------------------------------------------
        void RecordLive(PluginManager pm, StatusDataBase d, double dist, double speed, double brake, int gear)
        {
            // A lap ended on an earlier frame is settled first, then a lap change is handled, then
            // the dirty checks run, and the sample is appended last. So a lap that closes on this
            // frame waits at least one more frame for its time.
            int lap = d.CurrentLap;

            // a lap just finished -> it may be new best
            if (pendingLap != null)
            {
                // wait until the game reports the new lap time, or at most 3 s
                bool ready = (d.LastLapTime != pendingPrevTime) || ((DateTime.Now - pendingAt).TotalSeconds > 3.0);
                // After the 3 s timeout the lap is taken with whatever LastLapTime shows; the 2 s
                // check against the samples below rejects it if that time is stale.
                if (ready)
                {
                    var done = pendingLap; pendingLap = null;
                    // The lap is kept only if it took over 20 s, its first sample is within 50 m
                    // of the line, its last sample reaches 97% of the track length (or of its own
                    // end if longer), and a lap list exists.
                    double t = d.LastLapTime.TotalSeconds;
                    // it must be a real lap: started at the line, reached the end,
                    // and taken at least 20 s
                    if (t > 20 && done[0].D < 50 && done[done.Count - 1].D > Math.Max(d.TrackLength, done[done.Count - 1].D) * 0.97 && curLaps != null)
                    {
                        // Rebases sample times in place so the lap starts at 0, which
                        // SectorTimesOf relies on.
                        double t0 = done[0].T; foreach (var x in done) x.T -= t0;
                        var prev = reference;
                        // Borrowing the reference's sector starts makes this lap's sector times
                        // comparable with stored ones; with no reference, the whole lap is one
                        // sector starting at 0.
                        double[] pcts = prev?.Sectors ?? new double[] { 0 };
                        var one = new LapResult
                        {
                            Car = curCar, Track = curTrack, LapTime = t,
                            LapLength = done[done.Count - 1].D,
                            Source = "live", When = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                            File = "live", Points = Detect(done), Sectors = pcts,
                            SectorTimes = SectorTimesOf(done, pcts, done[done.Count - 1].D, t)
                        };
                        double coveredTime = done[done.Count - 1].T;
                        // If the samples span a time more than 2 s away from the game's lap time,
                        // they missed part of the lap; clearing the points stops the lap being
                        // stored.
                        if (!IsSane(one) || Math.Abs(coveredTime - t) > 2)   // lap time doesn't match our samples -> bad lap
                        {
                            Log("Ignored lap " + FmtLap(t) + " (samples cover " + coveredTime.ToString("F1", CultureInfo.InvariantCulture) + " s, sectors " + string.Join(" / ", one.SectorTimes.Select(x => x.ToString("F3", CultureInfo.InvariantCulture)).ToArray()) + ")");
                            one.Points.Clear();
                        }
                        else Log("Live clean lap " + FmtLap(t) + " sectors " + string.Join(" / ", one.SectorTimes.Select(x => x.ToString("F3", CultureInfo.InvariantCulture)).ToArray()));
                        if (one.Points.Count > 0)
                        {
                            string key = curCar + "|" + curTrack;
                            lock (gate)
                            {
                                // Lock order is gate, then curLaps; BuildReference takes only the
                                // curLaps lock.
                                lock (curLaps) curLaps.Add(one);
                                if (!liveLaps.TryGetValue(key, out var lst))
                                    liveLaps[key] = lst = new List<LapResult>();
                                lst.Add(one);
                                // Only sector-best laps and the fastest lap stay in the stored
                                // list.
                                liveLaps[key] = Prune(lst);
                            }
                            var merged = BuildReference(curLaps);
                            var got = new List<string>();
                            // A sector counts as improved only if it beats the old one by more
                            // than 0.5 ms, e.g. 31.250 s down to 31.100 s adds "S2".
                            if (prev != null && merged != null && prev.SectorTimes != null && merged.SectorTimes.Length == prev.SectorTimes.Length)
                            {
                                for (int si = 0; si < merged.SectorTimes.Length; si++)
                                    if (merged.SectorTimes[si] < prev.SectorTimes[si] - 0.0005) got.Add("S" + (si + 1));
                            }
                            // Without an improvement the old reference stays, so a slower lap
                            // never changes the points being driven to.
                            if (prev == null || got.Count > 0)
                            {
                                reference = merged;
                                consumed = new bool[merged.Points.Count];
                                status = "New best " + (got.Count > 0 ? string.Join(" + ", got.ToArray()) : "lap") + " - sectors add up to " + FmtLap(merged.LapTime);
                                Log(status);
                                // Saving runs on the thread pool so disk writes stay off the game
                                // thread.
                                ThreadPool.QueueUserWorkItem(_ => SaveCache());
                            }
                        }
                    }
                }
            }

            // CurrentLap changed, so the samples so far belong to a finished lap.
            if (lap != liveLapNo)
            {
                // the lap we were driving has just finished. It stays "pending" until
                // the game reports its time, then gets kept or dropped
                // (see ready/pendingLap above).
                if (liveLapNo >= 0 && !liveDirty && liveLap.Count > 600)
                {
                    // Only a lap that was open, stayed clean and has over 600 samples is handed on
                    // for its time.
                    pendingLap = liveLap;
                    pendingPrevTime = d.LastLapTime;
                    pendingAt = DateTime.Now;
                }
                liveLap = new List<Sample>();
                liveLapNo = lap;
                liveDirty = false;
            }

            // pit lane, incident count jumped or off track -> trash the lap
            if (d.IsInPitLane != 0) liveDirty = true;
            try
            {
                var inc = pm.GetPropertyValue("DataCorePlugin.GameRawData.Telemetry.PlayerCarMyIncidentCount");
                if (inc != null)
                {
                    int v = Convert.ToInt32(inc);
                    // Any rise in the incident count marks the lap dirty.
                    if (lastInc >= 0 && v > lastInc) liveDirty = true;
                    lastInc = v;
                }
                var surf = pm.GetPropertyValue("DataCorePlugin.GameRawData.Telemetry.PlayerTrackSurface");
                // Off track is matched by name or by 0, depending on how the raw value is
                // reported.
                if (surf != null && (surf.ToString() == "OffTrack" || surf.ToString() == "0")) liveDirty = true;
            }
            catch { }

            // teleport / lap reset inside the same lap, or a gap in the samples
            if (liveLap.Count > 0)
            {
                // Compares with the previous sample to find jumps that are not normal driving.
                var last = liveLap[liveLap.Count - 1];
                double dd = Math.Abs(dist - last.D);
                double wall = clock.Elapsed.TotalSeconds - last.T;
                // A jump of over 30 m is allowed only as the wrap at the line (last 5080 m, now 15
                // m); more than 1 s between samples also spoils the lap.
                if (dd > 30 && !(last.D > dist && dist < 100) || wall > 1.0)
                    liveDirty = true;
            }

            // Every frame adds one sample, including dirty ones, so the jump and gap checks always
            // compare against the latest frame.
            liveLap.Add(new Sample { D = dist, B = brake, S = speed, G = gear, T = clock.Elapsed.TotalSeconds });
        }

        // ------------------------------------------------------------------
        // Split a lap's track into the reference lap's sector boundaries and
        // work out how long each part took. pcts are fractions of the lap.
        public static double[] SectorTimesOf(List<Sample> s, double[] pcts, double L, double lapTime)
        {
            // t holds boundary times: t[0] is 0 and t[n] is the lap time. pcts[0] is taken as the
            // start and never looked up.
            int n = pcts.Length;
            var t = new double[n + 1]; t[n] = lapTime;
            for (int i = 1; i < n; i++)
            {
                double d = pcts[i] * L;
                // With pcts {0, 0.5}, L 4000 m and a 100 s lap, the 2000 m boundary lies between
                // samples at 1990 m (49.8 s) and 2010 m (50.2 s), so f is 0.5, t[1] is 50.0 s and
                // the result is [50.0, 50.0].
                t[i] = lapTime * pcts[i];           // fall back to proportional when a fast lap skips the boundary
                for (int j = 1; j < s.Count; j++)
                    if (s[j].D >= d && s[j - 1].D < d)
                    {
                        double f = (d - s[j - 1].D) / Math.Max(1e-6, s[j].D - s[j - 1].D);
                        t[i] = s[j - 1].T + f * (s[j].T - s[j - 1].T);
                        break;
                    }
            }
            // Sector times are differences of consecutive boundaries, so they always sum to
            // lapTime.
            var r = new double[n];
            for (int i = 0; i < n; i++) r[i] = t[i + 1] - t[i];
            return r;
        }

        // Which sector (0-based) a track position is in, given the sector starts.
        static int SectorOf(double pct, double[] pcts)
        {
            // Returns the last sector whose start is at or below pct, assuming ascending starts.
            // With {0, 0.33, 0.7}, 0.5 gives 1; anything below the first start gives 0.
            int s = 0;
            for (int i = 0; i < pcts.Length; i++) if (pct >= pcts[i]) s = i;
            return s;
        }

        // ------------------------------------------------------------------
        // Sector stitching: the fastest lap sets the sector boundaries and the
        // list of braking points; each point is taken from the lap that was
        // fastest in its sector.
        public static LapResult BuildReference(List<LapResult> all)
        {
            List<LapResult> laps;
            // Only laps with points that pass IsSane take part; the list is locked because live
            // laps are added to it from the game thread.
            lock (all) laps = all.Where(l => l.LapTime > 0 && l.Points != null && l.Points.Count > 0 && IsSane(l)).ToList();
            if (laps.Count == 0) return null;

            // The fastest lap also supplies the point list, lap length and label fields.
            var best = laps.OrderBy(l => l.LapTime).First();  // fastest lap = sector boundaries + lap line
            double[] pcts = best.Sectors ?? new[] { 0.0 };
            int ns = pcts.Length;

            // fastest lap in each sector, among laps with the same sector boundaries
            var fast = new LapResult[ns];
            double[] bestS = new double[ns];
            for (int i = 0; i < ns; i++)
            {
                // Only laps whose sector count and start match the fastest lap's (within 1e-4)
                // compete; the Math.Min guards laps with shorter Sectors arrays. If none match,
                // the fastest lap wins that sector.
                fast[i] = laps.Where(l => l.SectorTimes != null && l.SectorTimes.Length == ns && l.Sectors != null && Math.Abs(l.Sectors[Math.Min(i, l.Sectors.Length - 1)] - pcts[i]) < 1e-4).OrderBy(l => l.SectorTimes[i]).FirstOrDefault() ?? best;
                bestS[i] = fast[i].SectorTimes != null && fast[i].SectorTimes.Length == ns ? fast[i].SectorTimes[i] : best.LapTime / ns;
            }

            // LapTime is the sum of the best sectors, which is never slower than BestLap, the real
            // fastest lap.
            var res = new LapResult
            {
                Car = best.Car, Track = best.Track, LapLength = best.LapLength,
                Source = "sectors", File = best.File, When = best.When,
                Sectors = pcts, SectorTimes = bestS, LapTime = bestS.Sum(), BestLap = best.LapTime
            };
            // Each point is placed in a sector by its fraction of the fastest lap's length, e.g.
            // 1500 m of 4000 m is 0.375. The nearest point from that sector's winner replaces it.
            foreach (var p in best.Points)
            {
                int s = SectorOf(p.Dist / Math.Max(1, best.LapLength), pcts);
                var src = fast[s];
                var pt = src.Points.OrderBy(x => Math.Abs(x.Dist - p.Dist)).FirstOrDefault();
                // if the winning lap has no point near this one, use the fastest lap's own
                if (pt == null || Math.Abs(pt.Dist - p.Dist) > 100) { pt = p; src = best; }
                res.Points.Add(new BrakePoint
                {
                    Dist = pt.Dist, Entry = pt.Entry, Gear = pt.Gear, Peak = pt.Peak, MinSpeed = pt.MinSpeed,
                    Sector = s + 1,
                    From = "S" + (s + 1) + " " + (src.SectorTimes != null && src.SectorTimes.Length == ns ? src.SectorTimes[s] : best.LapTime / ns).ToString("F3", CultureInfo.InvariantCulture) + " (" + src.When + (src.Source == "live" ? " live" : "") + ")"
                });
            }
            return res;
        }

        // A lap that isn't one full continuous lap will make a bad reference -
        // sectors must add up to the lap (allow a rounding error) and be real times.
        public static bool IsSane(LapResult l)
        {
            // Laps of 20 s or less are rejected; entries with no sector times pass on lap time
            // alone.
            if (l == null || l.LapTime <= 20) return false;
            if (l.SectorTimes == null || l.SectorTimes.Length == 0) return true;           // old entries without sector times
            double sum = 0;
            foreach (var s in l.SectorTimes)
            {
                // Each sector must be over 1 s and no longer than the lap, and together they must
                // be within 1 s of the lap: 30, 30 and 29.5 s against 90 s passes.
                if (s <= 1 || s > l.LapTime) return false;
                sum += s;
            }
            return Math.Abs(sum - l.LapTime) < 1.0;

        }

        // Keep the laps that hold a best sector time, and the single fastest
        // lap. Everything else has nothing to contribute to a sector-stitched
        // reference, so there's no point storing it.
        static List<LapResult> Prune(List<LapResult> laps)
        {
            // Laps without sector times survive only when no lap has them. Otherwise, with A 90.0
            // (30.0, 30.0, 30.0), B 90.5 (29.8, 30.4, 30.3) and C 91.0 (30.1, 30.5, 30.4), A is
            // kept as fastest and for S2 and S3, B for S1, and C is dropped.
            var keep = new HashSet<LapResult>();
            var sane = laps.Where(l => l.SectorTimes != null && l.SectorTimes.Length > 0).ToList();
            if (sane.Count == 0) return laps;
            keep.Add(sane.OrderBy(l => l.LapTime).First());
            int ns = sane.Max(l => l.SectorTimes.Length);
            for (int i = 0; i < ns; i++)
            {
                var f = sane.Where(l => l.SectorTimes.Length > i).OrderBy(l => l.SectorTimes[i]).FirstOrDefault();
                if (f != null) keep.Add(f);
            }
            // Filtering the input keeps the original order.
            return laps.Where(keep.Contains).ToList();
        }

        // ------------------------------------------------------------------
        public static List<BrakePoint> Detect(List<Sample> s)
        {
            // Finds braking zones in order along the lap, so the output is sorted by distance as
            // DataUpdate expects.
            var outp = new List<BrakePoint>();
            int i = 0; double lastEnd = -1e9;
            while (i < s.Count)
            {
                // A zone starts at a sample at BrakeOn or above that lies more than 60 m past the
                // previous zone's end, so brief lifts inside one stop do not split it.
                if (s[i].B >= BrakeOn && s[i].D - lastEnd > 60)
                {
                    int start = i;
                    while (start > 0 && s[start - 1].B > 2) start--;   // back to where braking actually began
                    // The point is where pressure first rose above 2, with speed and gear taken
                    // from that sample.
                    var bp = new BrakePoint { Dist = s[start].D, Entry = s[start].S, Gear = s[start].G, Peak = 0, MinSpeed = 999 };
                    int end = start;
                    // The zone runs at least through the trigger sample and then while pressure
                    // stays at 3 or above.
                    while (end < s.Count && (end <= i || s[end].B >= 3))
                    {
                        bp.Peak = Math.Max(bp.Peak, s[end].B);
                        bp.MinSpeed = Math.Min(bp.MinSpeed, s[end].S);
                        end++;
                    }
                    // Minimum speed also looks 60 samples past release, to include the slowest
                    // part of the corner.
                    for (int q = end; q < Math.Min(s.Count, end + 60); q++) bp.MinSpeed = Math.Min(bp.MinSpeed, s[q].S);
                    outp.Add(bp);
                    // If braking lasts to the final sample, that sample's distance ends the zone.
                    lastEnd = end < s.Count ? s[end].D : s[s.Count - 1].D;
                    i = end;
                }
                else i++;
            }
            return outp;
        }

        // ------------------------------------------------------------------
        void StartLoad(string car, string track)
        {
            // Each call gets a new generation, and the worker checks it so an outdated load never
            // publishes.
            int gen = Interlocked.Increment(ref loadGen);
            // The old reference and lap list are dropped at once, so no countdown runs for the
            // previous car while the new one loads, and no lap finished meanwhile joins its laps.
            reference = null; curLaps = new List<LapResult>();
            // Empty ids leave no reference and start no load.
            if (car == "" || track == "") { status = "Waiting for car/track"; return; }
            status = "Looking for your fastest lap...";
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    var laps = new List<LapResult>();
                    // For example, "abc-def" searches files starting with car_abc, which can
                    // include other layouts; the filter on exact track below removes those.
                    string trackFolder = track.Split('-')[0];        // iRacing names files by the base track id
                    foreach (var dir in TelemetryDirs())
                    foreach (var f in Directory.GetFiles(dir, car + "_" + trackFolder + "*.ibt"))
                    {
                        // Stops at once if a newer StartLoad has begun.
                        if (gen != loadGen) return;
                        try
                        {
                            var fi = new FileInfo(f);
                            // Size and write time are in the key, so a rewritten file is analysed
                            // again.
                            string key = CacheVersion + "|" + fi.Name + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
                            CacheEntry entry;
                            lock (gate) cache.TryGetValue(fi.Name, out entry);
                            if (entry == null || entry.Key != key)
                            {
                                var got = Ibt.Analyse(f);
                                // Pruning before caching keeps cache.json small.
                                entry = new CacheEntry { Key = key, Laps = Prune(got) };
                                // a file written in the last two minutes may still be
                                // growing, so it isn't cached
                                if ((DateTime.UtcNow - fi.LastWriteTimeUtc).TotalMinutes > 2)
                                    lock (gate) cache[fi.Name] = entry;
                                // The count and best time are those of Ibt.Analyse before pruning.
                                Log("Analysed " + fi.Name + ": " + got.Count + " clean laps" + (got.Count > 0 ? ", best " + FmtLap(got.Min(l => l.LapTime)) : ""));
                            }
                            // Car must match exactly and track ignoring case, since the file
                            // pattern only matched the base track.
                            foreach (var lap in entry.Laps)
                                if (lap.LapTime > 0 && lap.Car == car && string.Equals(lap.Track, track, StringComparison.OrdinalIgnoreCase)) laps.Add(lap);
                        }
                        catch (Exception e) { Log("Skipped " + Path.GetFileName(f) + ": " + e.Message); }
                    }
                    lock (gate)
                    {
                        // Live laps for this exact car and track join the file laps.
                        if (liveLaps.TryGetValue(car + "|" + track, out var mine)) laps.AddRange(mine);
                    }
                    // Checked again after the slow scan so a load superseded meanwhile does not
                    // overwrite newer state.
                    if (gen != loadGen) return;
                    curLaps = laps;
                    var bp = BuildReference(laps);
                    reference = bp;
                    // Resized with the new reference so DataUpdate's indexes stay in range.
                    consumed = new bool[bp == null ? 0 : bp.Points.Count];
                    status = bp == null ? "No clean lap saved for this car here yet" : "Best sectors add up to " + FmtLap(bp.LapTime) + " (best lap " + FmtLap(bp.BestLap) + ")";
                    Log(bp == null ? "No reference for " + car + " / " + track : $"Reference for {car} / {track}: sectors {FmtLap(bp.LapTime)}, best lap {FmtLap(bp.BestLap)}, {bp.Points.Count} braking points:\r\n" + string.Join("\r\n", bp.Points.Select(p => $"      {p.Dist:F0} m  g{p.Gear}  from {p.From}").ToArray()));
                    // Persists newly analysed files and the live laps.
                    SaveCache();
                }
                catch (Exception e) { status = "Error: " + e.Message; Log("Load error: " + e); }
            });
        }

        /// <summary>
        /// A missing file keeps the empty dictionary, and a null result keeps the current one.
        /// Stored live laps that fail IsSane are dropped and counted in the log. On any error,
        /// whatever was loaded before it stays.
        /// </summary>
        void LoadCache()
        {
            try
            {
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                string f = Path.Combine(dataDir, "cache.json");
                if (File.Exists(f))
                    cache = ser.Deserialize<Dictionary<string, CacheEntry>>(File.ReadAllText(f)) ?? cache;
                f = Path.Combine(dataDir, "live-laps.json");
                if (File.Exists(f))
                {
                    liveLaps = ser.Deserialize<Dictionary<string, List<LapResult>>>(File.ReadAllText(f)) ?? liveLaps;
                    foreach (string k in liveLaps.Keys.ToList())
                    {
                        int b = liveLaps[k].Count; liveLaps[k] = liveLaps[k].Where(IsSane).ToList();
                        if (liveLaps[k].Count != b) Log("Dropped " + (b - liveLaps[k].Count) + " broken live lap(s) for " + k);
                    }
                }
            }
            catch (Exception e) { Log("Cache load failed: " + e.Message); }
        }

        /// <summary>
        /// Serialises under gate so the load worker cannot change either dictionary mid-write, then
        /// writes the files outside the lock.
        /// </summary>
        void SaveCache()
        {
            try
            {
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                string cj, lj;
                lock (gate) { cj = ser.Serialize(cache); lj = ser.Serialize(liveLaps); }
                File.WriteAllText(Path.Combine(dataDir, "cache.json"), cj);
                File.WriteAllText(Path.Combine(dataDir, "live-laps.json"), lj);
            }
            catch (Exception e) { Log("Cache save failed: " + e.Message); }
        }

        // ------------------------------------------------------------------
        void Publish(bool driving)
        {
            // Drops calls less than 30 ms after the last, so at most about 33 snapshots a second.
            var now = DateTime.Now;
            if ((now - lastPublish).TotalMilliseconds < 30) return;   // ~33 Hz to the overlay
            lastPublish = now;

            var bp = reference;
            var sb = new StringBuilder("{");
            // S writes a quoted string, escaping backslash and double quote; N writes a number
            // with at most three decimals, e.g. 12.34567 as 12.346.
            Action<string, string> S = (k, v) => sb.Append('"').Append(k).Append("\":\"").Append((v ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"")).Append("\",");
            Action<string, double> N = (k, v) => sb.Append('"').Append(k).Append("\":").Append(v.ToString("0.###", CultureInfo.InvariantCulture)).Append(',');
            S("status", status);
            S("ref", bp == null ? "" : FmtLap(bp.LapTime));
            // When not driving, show and now are 0 whatever the fields hold.
            N("show", (driving && ShowCountdown) ? 1 : 0);
            N("now", (driving && BrakeNow) ? 1 : 0);
            N("warn", WarnSeconds);
            // Zone details are written only when NextIndex points at an existing braking point.
            if (bp != null && bp.Points.Count > 0 && NextIndex < bp.Points.Count)
            {
                var p = bp.Points[NextIndex];
                N("zone", NextIndex + 1); N("zones", bp.Points.Count);
                N("dist", DistToBrake); N("tt", TimeToBrake);
                N("sec", p.Sector);
                N("gear", p.Gear); N("entry", p.Entry); N("min", p.MinSpeed); N("peak", p.Peak);
            }
            S("fb", (now - feedbackAt).TotalSeconds < 2.5 ? feedback : "");
            // Every field ends with a comma and at least one field is always written, so dropping
            // the last character leaves valid JSON.
            sb.Length -= 1; sb.Append('}');
            stateJson = sb.ToString();
        }

        /// <summary>
        /// Listens only on the loopback address and hands each connection to the thread pool, so a
        /// slow client does not hold up accepting.
        /// </summary>
        void ServerLoop()
        {
            try
            {
                listener = new TcpListener(IPAddress.Loopback, Port);
                listener.Start();
                Log("Overlay feed on http://127.0.0.1:" + Port + "/events");
                while (running)
                {
                    var c = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(_ => Handle(c));
                }
            }
            catch (Exception e) { if (running) Log("Server error: " + e.Message); }
        }

        /// <summary>
        /// Reads one chunk of at most 4096 bytes and looks only at the request line.
        /// </summary>
        void Handle(TcpClient c)
        {
            try
            {
                c.NoDelay = true;
                var stream = c.GetStream();
                var buf = new byte[4096];
                int n = stream.Read(buf, 0, buf.Length);
                string req = Encoding.ASCII.GetString(buf, 0, n);
                string first = req.Split('\n')[0];
                // An /events request gets event-stream headers and stays open; it is registered
                // for PushLoop and not closed here.
                if (first.Contains(" /events"))
                {
                    var head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/event-stream\r\nCache-Control: no-cache\r\nAccess-Control-Allow-Origin: *\r\nConnection: keep-alive\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    lock (clients) clients.Add(stream);
                    return;
                }
                // Any other request gets the latest snapshot with Content-Length and is closed.
                var body = Encoding.UTF8.GetBytes(stateJson);
                var h = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nAccess-Control-Allow-Origin: *\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                stream.Write(h, 0, h.Length);
                stream.Write(body, 0, body.Length);
                c.Close();
            }
            catch { try { c.Close(); } catch { } }
        }

        /// <summary>
        /// Wakes every 33 ms and sends only a new snapshot, or an unchanged one after 2 s so idle
        /// streams still get traffic. A client whose write fails is closed and removed; walking
        /// backwards keeps RemoveAt from skipping one.
        /// </summary>
        void PushLoop()
        {
            string last = null; DateTime lastSent = DateTime.MinValue;
            while (running)
            {
                Thread.Sleep(33);
                string s = stateJson;
                if (s == last && (DateTime.Now - lastSent).TotalSeconds < 2) continue;
                last = s; lastSent = DateTime.Now;
                // A server-sent event: a "data: " line ended by a blank line.
                byte[] data = Encoding.UTF8.GetBytes("data: " + s + "\n\n");
                lock (clients)
                {
                    for (int i = clients.Count - 1; i >= 0; i--)
                    {
                        try { clients[i].Write(data, 0, data.Length); }
                        catch { try { clients[i].Close(); } catch { } clients.RemoveAt(i); }
                    }
                }
            }
        }
    }
}
