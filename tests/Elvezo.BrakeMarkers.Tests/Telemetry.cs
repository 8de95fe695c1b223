using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Elvezo.BrakeMarkers.Tests
{
    /// <summary>
    /// Writes synthetic .ibt telemetry files: the 144-byte header, 144-byte variable headers,
    /// the session-info YAML and the sample rows.
    /// </summary>
    public static class Telemetry
    {
        public const int Tick = 60;
        public const string Car = "testcar", TrackName = "testtrack", Config = "gp";
        /// <summary>The track id with its config, as the game and the plug-in name it.</summary>
        public const string Track = TrackName + "-" + Config;
        /// <summary>The plug-in's key for the car and track's stored live laps.</summary>
        public const string LiveKey = Car + "|" + Track;

        public class Row
        {
            public int Lap, Gear = 4, Surface = 3, Incidents;
            public float Dist, Pct, Brake, Speed;
            public double Time;
            public bool OnPitRoad, OnTrack = true;
        }

        /// <summary>
        /// Laps at constant speeds (m/s, one per lap) on a track of the given length, braking
        /// for 80 m at each distance in brakeAt after a light 2 m press, then one second of the
        /// next lap so that the last one is finished.
        /// </summary>
        public static List<Row> Drive(double length, double[] brakeAt, params double[] lapSpeeds)
        {
            var rows = new List<Row>();
            double d = 0, t = 0;
            for (int lap = 1; lap <= lapSpeeds.Length + 1; lap++)
            {
                double v = lapSpeeds[Math.Min(lap, lapSpeeds.Length) - 1];
                for (int k = 0; lap <= lapSpeeds.Length ? d < length : k < Tick; k++)
                {
                    float b = brakeAt.Any(z => d >= z && d < z + 80) ? 0.8f : brakeAt.Any(z => d >= z - 2 && d < z) ? 0.05f : 0f;
                    rows.Add(new Row { Lap = lap, Dist = (float)d, Pct = (float)(d / length), Brake = b, Speed = (float)v, Time = t });
                    d += v / Tick; t += 1.0 / Tick;
                }
                d -= length;
            }
            return rows;
        }

        static readonly string[] Names = { "Lap", "LapDist", "LapDistPct", "Brake", "Speed", "Gear", "SessionTime", "OnPitRoad", "IsOnTrack", "PlayerTrackSurface", "PlayerCarMyIncidentCount" };
        static readonly int[] Types = { 2, 4, 4, 4, 4, 2, 5, 1, 1, 2, 2 };

        /// <summary>Writes rows as a .ibt file; channels named in leaveOut are not written.</summary>
        public static void WriteIbt(string path, IList<Row> rows, double[] sectorStarts, params string[] leaveOut)
        {
            var vars = Enumerable.Range(0, Names.Length).Where(i => !leaveOut.Contains(Names[i])).ToList();
            var offsets = new Dictionary<string, int>();
            int bufLen = 0;
            foreach (int i in vars) { offsets[Names[i]] = bufLen; bufLen += Types[i] == 5 ? 8 : Types[i] == 1 ? 1 : 4; }

            var yaml = new StringBuilder("---\nWeekendInfo:\n TrackName: " + TrackName + "\n TrackConfigName: " + Config + "\n");
            yaml.Append("DriverInfo:\n DriverCarIdx: 1\n Drivers:\n - CarIdx: 0\n   CarPath: pacecar\n - CarIdx: 1\n   UserName: Driver\n   CarPath: " + Car + "\n");
            yaml.Append("SplitTimeInfo:\n Sectors:\n");
            for (int s = 0; s < sectorStarts.Length; s++)
                yaml.Append(" - SectorNum: " + s + "\n   SectorStartPct: " + sectorStarts[s].ToString("0.000000", CultureInfo.InvariantCulture) + "\n");
            yaml.Append("...\n");
            byte[] info = Encoding.ASCII.GetBytes(yaml.ToString());

            int hdrOff = 144, infoOff = hdrOff + vars.Count * 144, bufOff = infoOff + info.Length;
            using (var w = new BinaryWriter(File.Create(path)))
            {
                var h = new byte[144];
                Action<int, int> put = (at, v) => BitConverter.GetBytes(v).CopyTo(h, at);
                put(0, 2); put(8, Tick); put(16, info.Length); put(20, infoOff); put(24, vars.Count); put(28, hdrOff);
                put(32, 1); put(36, bufLen); put(52, bufOff); put(140, rows.Count);
                w.Write(h);
                foreach (int i in vars)
                {
                    var vh = new byte[144];
                    BitConverter.GetBytes(Types[i]).CopyTo(vh, 0);
                    BitConverter.GetBytes(offsets[Names[i]]).CopyTo(vh, 4);
                    BitConverter.GetBytes(1).CopyTo(vh, 8);
                    Encoding.ASCII.GetBytes(Names[i]).CopyTo(vh, 16);
                    w.Write(vh);
                }
                w.Write(info);
                foreach (var r in rows)
                {
                    var b = new byte[bufLen];
                    Action<string, byte[]> set = (n, v) => { if (offsets.ContainsKey(n)) v.CopyTo(b, offsets[n]); };
                    set("Lap", BitConverter.GetBytes(r.Lap));
                    set("LapDist", BitConverter.GetBytes(r.Dist));
                    set("LapDistPct", BitConverter.GetBytes(r.Pct));
                    set("Brake", BitConverter.GetBytes(r.Brake));
                    set("Speed", BitConverter.GetBytes(r.Speed));
                    set("Gear", BitConverter.GetBytes(r.Gear));
                    set("SessionTime", BitConverter.GetBytes(r.Time));
                    set("OnPitRoad", new[] { (byte)(r.OnPitRoad ? 1 : 0) });
                    set("IsOnTrack", new[] { (byte)(r.OnTrack ? 1 : 0) });
                    set("PlayerTrackSurface", BitConverter.GetBytes(r.Surface));
                    set("PlayerCarMyIncidentCount", BitConverter.GetBytes(r.Incidents));
                    w.Write(b);
                }
            }
        }

        /// <summary>The folder where the plug-in looks for telemetry, under the test host's home.</summary>
        public static string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents", "iRacing", "telemetry"); }
        }
    }
}
