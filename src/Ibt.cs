/*
 * Turns one telemetry file into a list of clean full laps, each with brake points and sector
 * times. Analyse reads the fixed header, then maps channel names to their types and row offsets,
 * then decodes the session text for car, track and sector starts. Next it decodes every complete
 * row into parallel arrays and flags rows that are in the pits, off track or at an incident. It
 * splits the rows wherever Lap changes and keeps laps that pass the length, start, end and
 * cleanliness checks. It hands their samples to BrakeMarkersPlugin.Detect and SectorTimesOf. Any
 * failed precondition yields an empty list rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Elvezo.BrakeMarkers
{
    // Reads iRacing .ibt telemetry directly: session YAML for car/track + sectors, header →
    // var-buffer walk for the channels the detector needs (Lap, LapDist, LapDistPct, Brake, Speed,
    // Gear, SessionTime). Layout per the pyirsdk spec: 144-byte header (sessionInfoLen at 16,
    // varBufs[4] at 48 with bufOffset at +4), then 144-byte var headers
    // (type,offset,count,countAsTime,name[32],desc[64],unit[32]). The final varBuf may be torn
    // (disk writer still appending) — read only complete records.
    public static class Ibt
    {
        class VarHeader { public int Type, Offset; }   // iRSDKVarType: 1=bool 2=int 3=bitfield 4=float 5=double

        public static List<LapResult> Analyse(string path)
        {
            var res = new List<LapResult>();
            // Shared read, write and delete access lets the file be read while another process
            // still has it open; the 1 MB buffer suits the sequential row scan.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 20))
            {
                byte[] hdr = new byte[144];
                if (fs.Read(hdr, 0, 144) < 144) return res;
                int tick     = BitConverter.ToInt32(hdr, 8);
                int infoLen  = BitConverter.ToInt32(hdr, 16);
                int infoOff  = BitConverter.ToInt32(hdr, 20);
                int nVars    = BitConverter.ToInt32(hdr, 24);
                int hdrOff   = BitConverter.ToInt32(hdr, 28);
                int bufLen   = BitConverter.ToInt32(hdr, 36);
                int bufOff   = BitConverter.ToInt32(hdr, 52);
                int rows     = BitConverter.ToInt32(hdr, 140);
                // Only whole rows past bufOff count: with bufLen 1000 and 5500 bytes after bufOff,
                // whole is 5.
                long whole   = (fs.Length - bufOff) / Math.Max(1, bufLen);
                if (rows <= 0 || rows > whole) rows = (int)whole;   // live/torn file: use what's complete
                // Requires at least tick * 30 rows; at a tick of 60 that is 1800 rows.
                if (tick <= 0 || bufLen <= 0 || rows < tick * 30) return res;

                byte[] vh = new byte[nVars * 144];
                fs.Seek(hdrOff, SeekOrigin.Begin);
                fs.Read(vh, 0, vh.Length);
                var vars = new Dictionary<string, VarHeader>();
                for (int i = 0; i < nVars; i++)
                {
                    int off = i * 144;
                    // Names are NUL-padded to 32 bytes; a repeated name keeps the last header
                    // read.
                    string nm = System.Text.Encoding.ASCII.GetString(vh, off + 16, 32).TrimEnd('\0');
                    vars[nm] = new VarHeader { Type = BitConverter.ToInt32(vh, off), Offset = BitConverter.ToInt32(vh, off + 4) };
                }
                string[] need = { "Lap", "LapDist", "LapDistPct", "Brake", "Speed", "Gear", "SessionTime", "OnPitRoad", "IsOnTrack" };
                // Each of these channels is read unconditionally below, so a file without any one
                // of them is rejected.
                foreach (var nd in need) if (!vars.ContainsKey(nd)) return res;

                byte[] yb = new byte[infoLen];
                fs.Seek(infoOff, SeekOrigin.Begin);
                fs.Read(yb, 0, infoLen);
                // The session text is decoded as code page 1252, and trailing NUL padding is
                // stripped.
                string y = System.Text.Encoding.GetEncoding(1252).GetString(yb).TrimEnd('\0');

                string car = PlayerCarPath(y);
                string track = Yaml(y, "TrackName"), cfg = Yaml(y, "TrackConfigName");
                string trk = string.IsNullOrEmpty(cfg) ? track : track + "-" + cfg;
                double[] sectors = Regex.Matches(y, "SectorStartPct:[ \\t]*([\\d.]+)")
                    .Cast<Match>().Select(m => double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();
                // With no SectorStartPct entries the whole lap is treated as one sector starting
                // at 0.
                if (sectors.Length == 0) sectors = new[] { 0.0 };
                string when = File.GetLastWriteTime(path).ToString("yyyy-MM-dd HH:mm");

                int n = rows;
                int[] lap = new int[n]; float[] dist = new float[n], pct = new float[n],
                                                brake = new float[n], speed = new float[n]; sbyte[] gear = new sbyte[n];
                double[] t = new double[n]; bool[] bad = new bool[n];
                VarHeader vSurf, vInc;
                // These two channels are optional; a null header skips their checks.
                vars.TryGetValue("PlayerTrackSurface", out vSurf);
                vars.TryGetValue("PlayerCarMyIncidentCount", out vInc);
                byte[] row = new byte[bufLen];
                fs.Seek(bufOff, SeekOrigin.Begin);
                int prevInc = -1;
                for (int i = 0; i < n; i++)
                {
                    // A short read ends the scan early and shrinks n to the rows actually filled.
                    if (ReadFull(fs, row) < bufLen) { n = i; break; }
                    lap[i]   = BitConverter.ToInt32(row, vars["Lap"].Offset);
                    dist[i]  = BitConverter.ToSingle(row, vars["LapDist"].Offset);
                    pct[i]   = BitConverter.ToSingle(row, vars["LapDistPct"].Offset);
                    brake[i] = BitConverter.ToSingle(row, vars["Brake"].Offset);
                    // Speed is converted from m/s to km/h, so 50 m/s becomes 180.
                    speed[i] = BitConverter.ToSingle(row, vars["Speed"].Offset) * 3.6f;
                    gear[i]  = (sbyte)BitConverter.ToInt32(row, vars["Gear"].Offset);
                    t[i]     = BitConverter.ToDouble(row, vars["SessionTime"].Offset);
                    // Both flags are read as a single byte at the channel offset; a row is bad on
                    // pit road or when not on track.
                    bool off = row[vars["OnPitRoad"].Offset] != 0 || row[vars["IsOnTrack"].Offset] == 0;
                    if (vSurf != null && BitConverter.ToInt32(row, vSurf.Offset) == 0) off = true;
                    if (vInc != null)
                    {
                        int v = BitConverter.ToInt32(row, vInc.Offset);
                        // prevInc starts at -1, so the first row only records the count and is
                        // never flagged by it.
                        if (prevInc >= 0 && v > prevInc) off = true;   // incident counted on this row
                        prevInc = v;
                    }
                    bad[i] = off;
                }

                int st0 = 0;
                // i runs to n inclusive so the final segment is closed, but i < n below rejects it
                // because its lap time needs the first row of the next lap.
                for (int i = 1; i <= n; i++)
                {
                    if (i < n && lap[i] == lap[st0]) continue;
                    int en = i - 1;
                    // a full lap: long enough, starts at the line, ends at the line
                    if (i < n && en - st0 > tick * 20 && pct[st0] < 0.02 && pct[en] > 0.98)
                    {
                        bool clean = true;
                        for (int k = st0; k <= en; k++)
                        {
                            // A LapDist jump over 30 m between adjacent rows marks a discontinuity
                            // and discards the lap.
                            if (bad[k] || (k > st0 && Math.Abs(dist[k] - dist[k - 1]) > 30f)) { clean = false; break; }
                        }
                        if (clean)
                        {
                            // The lap time runs to the first row of the next lap, not to en, so it
                            // covers the final row's interval.
                            double lapTime = t[i] - t[st0];
                            var lr = new LapResult { File = Path.GetFileName(path), Car = car, Track = trk, LapTime = lapTime, Source = "file", When = when, Sectors = sectors };
                            var samples = new List<Sample>();
                            double len = 0.0;
                            for (int k = st0; k <= en; k++)
                            {
                                // Brake is scaled from 0..1 to a percentage, and T is measured
                                // from the lap's first row.
                                samples.Add(new Sample { D = dist[k], B = brake[k] * 100f, S = speed[k], G = gear[k], T = t[k] - t[st0] });
                                // The lap length is the largest LapDist seen in the lap.
                                len = Math.Max(len, dist[k]);
                            }
                            lr.LapLength = len;
                            lr.Points = BrakeMarkersPlugin.Detect(samples);
                            lr.SectorTimes = BrakeMarkersPlugin.SectorTimesOf(samples, sectors, len, lapTime);
                            res.Add(lr);
                        }
                    }
                    st0 = i;
                }
            }
            return res;
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked; the result is below
        /// b.Length only at end of stream.
        /// </summary>
        static int ReadFull(Stream s, byte[] b)
        {
            int got = 0;
            while (got < b.Length)
            {
                int r = s.Read(b, got, b.Length - got);
                if (r <= 0) break;
                got += r;
            }
            return got;
        }

        static string Yaml(string y, string key)
        {
            // Matches the first indented line starting with key followed by a colon; an absent key
            // yields an empty string.
            var m = Regex.Match(y, "\\n[ \\t]*" + key + ":[ \\t]*([^\\r\\n]*)");
            return m.Success ? m.Groups[1].Value.Trim() : "";
        }

        // Session-info section "DriverInfo": "DriverCarIdx: N" names the player's entry in
        // the Drivers list, whose "CarPath:" line is the iracing_car_path.
        static string PlayerCarPath(string y)
        {
            var m = Regex.Match(y, "DriverCarIdx:\\s*(\\d+)");
            if (!m.Success) return "";
            // The lazy multi-line match takes the first CarPath after the matching entry; \r?\n
            // right after the index keeps 1 from matching 10.
            var cp = Regex.Match(y, "- CarIdx: " + m.Groups[1].Value + "\\r?\\n(?:.*\\r?\\n)*?\\s+CarPath:\\s*(\\S+)");
            return cp.Success ? cp.Groups[1].Value.Trim() : "";
        }
    }
}
