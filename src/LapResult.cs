/*
 * Plain data holders passed from telemetry parsing to detection: per-row samples, detected brake
 * points, per-lap results and a keyed cache of laps.
 */
using System.Collections.Generic;

namespace Elvezo.BrakeMarkers
{
    public class Sample
    {
        /// <summary>
        /// Ibt sets D to lap distance, B to brake percent, S to km/h, G to gear and T to seconds
        /// since lap start.
        /// </summary>
        public double D, B, S, T;
        public int G;
    }

    public class BrakePoint
    {
        public double Dist, Entry, Peak, MinSpeed;
        public int Gear, Sector;
        public string From;
    }

    public class LapResult
    {
        public string File, Car, Track, Source, When;
        public double LapTime, LapLength, BestLap;
        public double[] Sectors, SectorTimes;
        public List<BrakePoint> Points = new List<BrakePoint>();
    }

    internal class CacheEntry
    {
        public string Key;
        public List<LapResult> Laps;
    }
}
