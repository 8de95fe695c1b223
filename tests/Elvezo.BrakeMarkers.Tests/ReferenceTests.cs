using System;
using System.IO;
using System.Threading;
using GameReaderCommon;
using SimHub.Plugins;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]   // the feed's port is fixed

namespace Elvezo.BrakeMarkers.Tests
{
    public class ReferenceTests
    {
        [Fact]
        public void TelemetryFileGivesTheReferenceOnCarAndTrackChange()
        {
            if (Directory.Exists(Telemetry.Folder)) Directory.Delete(Telemetry.Folder, true);
            Directory.CreateDirectory(Telemetry.Folder);
            // lap 1 at 37.5 m/s, lap 2 at 45 m/s: 2667 rows, 44.45 s
            Telemetry.WriteIbt(Path.Combine(Telemetry.Folder, Telemetry.Car + "_" + Telemetry.TrackName + " 2026-12-15.ibt"),
                Telemetry.Drive(2000, new[] { 500.0, 1400.0 }, 37.5, 45), new[] { 0.0, 0.5 });

            var pm = new PluginManager();
            var plugin = new BrakeMarkersPlugin { PluginManager = pm };
            plugin.Init(pm);
            try
            {
                var data = new GameData { GameRunning = true, GameName = "IRacing", NewData = new StatusDataBase { CarId = Telemetry.Car, TrackIdWithConfig = Telemetry.TrackName + "-" + Telemetry.Config, Gear = "N" } };
                plugin.DataUpdate(pm, ref data);
                for (int i = 0; i < 200 && !(bool)pm.GetPropertyValue("BrakeMarkersPlugin.HasReference"); i++) Thread.Sleep(50);

                Assert.True((bool)pm.GetPropertyValue("BrakeMarkersPlugin.HasReference"));
                Assert.Equal("0:44.450", pm.GetPropertyValue("BrakeMarkersPlugin.ReferenceLapTime"));
                Assert.Equal("Best sectors add up to 0:44.450 (best lap 0:44.450)", pm.GetPropertyValue("BrakeMarkersPlugin.Status"));
            }
            finally { plugin.End(pm); }
        }
    }
}
