// Stand-in for SimHub's GameReaderCommon assembly: the game data that the host hands to a
// plug-in on every update. Only the members the plug-in reads; the host fills them.
using System;

namespace GameReaderCommon
{
    public class GameData
    {
        public bool GameRunning { get; set; }
        public string GameName { get; set; }
        public bool GameReplay { get; set; }
        public StatusDataBase NewData { get; set; }
    }

    public class StatusDataBase
    {
        public string CarId { get; set; }
        public string TrackIdWithConfig { get; set; }
        public double TrackPositionMeters { get; set; }
        public double TrackLength { get; set; }
        public double SpeedKmh { get; set; }
        /// <summary>Brake pedal, 0-100.</summary>
        public double Brake { get; set; }
        public string Gear { get; set; }
        public int CurrentLap { get; set; }
        public TimeSpan LastLapTime { get; set; }
        public int IsInPitLane { get; set; }
        public bool Spectating { get; set; }
    }
}
