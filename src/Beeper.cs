/*
 * Synthesises two sine beeps as in-memory 16-bit mono 44.1 kHz WAV data and plays them through
 * cached SoundPlayer instances. The volume is baked into the samples, so SetPercent updates Volume
 * and rebuilds both players. Count and Brake build the players first if they are still null.
 */
using System;
using System.IO;
using System.Media;

namespace Elvezo.BrakeMarkers
{
    // Two short sine tones: a countdown tick and a higher, longer brake cue.
    public static class Beeper
    {
        public const int CountHz = 880, BrakeHz = 1320, CountMs = 90, BrakeMs = 380, DefaultPercent = 40;
        static volatile SoundPlayer count, brake;

        // Volume slider arrives as a percentage; squaring gives a loudness-like curve.
        public static double Amp(int percent) { double v = Math.Max(0, Math.Min(100, percent)) / 100.0; return v * v; }
        public static void SetPercent(int percent) { Volume = Amp(percent); Prepare(); }

        public static byte[] Tone(int hz, int ms, double vol)
        {
            // For 90 ms, n = 44100 * 90 / 1000 = 3969 samples; the envelope ramps each end over
            // 264 samples.
            int n = 44100 * ms / 1000, fade = 264;
            var wav = new MemoryStream(); var w = new BinaryWriter(wav);
            // The RIFF size is 36 header bytes plus n * 2 data bytes, giving a 44-byte header
            // before the samples.
            w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + n * 2);
            w.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16);
            // PCM, one channel, 44100 Hz, 88200 bytes per second, 2-byte frames, 16 bits per
            // sample.
            w.Write((short)1); w.Write((short)1); w.Write(44100); w.Write(88200); w.Write((short)2); w.Write((short)16);
            w.Write(System.Text.Encoding.ASCII.GetBytes("data")); w.Write(n * 2);
            for (int k = 0; k < n; k++)
            {
                double env = Math.Min(1.0, (double)Math.Min(k, n - 1 - k) / fade);
                w.Write((short)(Math.Sin(2.0 * Math.PI * hz * k / 44100.0) * env * vol * 32000));
            }
            w.Flush(); return wav.ToArray();
        }

        static SoundPlayer Make(int hz, int ms)
        { var p = new SoundPlayer(new MemoryStream(Tone(hz, ms, Volume))); p.Load(); return p; }

        public static void Prepare()
        { count = Make(CountHz, CountMs); brake = Make(BrakeHz, BrakeMs); }
        /// <summary>
        /// Any playback exception is swallowed, so a sound failure does not reach the caller.
        /// </summary>
        public static void Count() { try { if (count == null) Prepare(); count.Play(); } catch { } }
        public static void Brake() { try { if (brake == null) Prepare(); brake.Play(); } catch { } }

        /// <summary>
        /// At the default 40 percent, Amp gives 0.4 squared = 0.16.
        /// </summary>
        public static double Volume = Amp(DefaultPercent);
    }
}
