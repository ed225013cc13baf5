/*
 * Synthesizes every sound effect in code and plays it through a small shared pool of 2D audio
 * sources. Play builds a clip for a Kind on first use and caches it, with Build running the
 * matching generator and then Finish to soft-clip and normalize. Ready creates the pool on demand,
 * and each play takes the next source in turn. The source's volume is scaled by the game's SFX and
 * master volume.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SandevistanMod
{
    // all sounds procedural, no asset loading
    internal static class SandeAudio
    {
        internal enum Kind { Activate, Psychosis, Glitch, Crash, Siren, Volley, Dock }

        const int Rate = 44100;

        /// <summary>
        /// Read by reflection; if the read throws, GameVolume falls back to a master of 1.
        /// </summary>
        static readonly FieldRef<AudioManager, float> masterRef =
            new FieldRef<AudioManager, float>("currentMasterVolume");

        static readonly Dictionary<Kind, AudioClip> clips = new Dictionary<Kind, AudioClip>();
        static AudioSource[] pool;
        static int next;

        /// <summary>
        /// The clip is built before the pool is checked, so a later call reuses it from the cache.
        /// Any exception is caught and logged at debug level, so a failed sound never reaches the
        /// caller.
        /// </summary>
        public static void Play(Kind kind, float volume = 1f, float pitch = 1f)
        {
            try
            {
                AudioClip clip;
                if (!clips.TryGetValue(kind, out clip) || clip == null)
                {
                    clip = Build(kind);
                    clips[kind] = clip;
                }
                if (!Ready()) return;
                // Round-robin over the pool. A ninth sound in quick succession reuses the first
                // source and cuts off whatever it was still playing.
                AudioSource src = pool[next++ % pool.Length];
                src.clip = clip;
                src.pitch = pitch;
                // For example, volume 1.2 with SFX 0.8 and master 0.5 gives 0.48; the clamp only
                // matters when the product exceeds 1.
                src.volume = Mathf.Clamp01(volume * GameVolume());
                src.Play();
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Sound failed: " + e.Message);
            }
        }

        // game SFX volume times master volume
        static float GameVolume()
        {
            AudioManager am = AudioManager.Get();
            // Without an AudioManager, half volume is used.
            if (am == null) return 0.5f;
            float master = 1f;
            try { master = masterRef.Invoke(am); } catch { }
            return am.sfxVolume * master;
        }

        // a persistent GameObject holding a pool of 2D audio sources
        static bool Ready()
        {
            // Unity's null check also sees destroyed components, so the pool is rebuilt on a new
            // host if the old one is gone.
            if (pool != null && pool[0] != null) return true;
            GameObject host = new GameObject("SandevistanMod_Audio");
            UnityEngine.Object.DontDestroyOnLoad(host);
            pool = new AudioSource[8];
            for (int i = 0; i < pool.Length; i++)
            {
                AudioSource s = host.AddComponent<AudioSource>();
                s.playOnAwake = false;
                // Zero spatial blend makes the sources purely 2D, so position does not affect
                // loudness.
                s.spatialBlend = 0f;
                pool[i] = s;
            }
            return true;
        }

        static AudioClip Build(Kind kind)
        {
            // The seed depends only on the kind, so a rebuilt clip gets the same noise as the
            // first one.
            System.Random rng = new System.Random(1337 + (int)kind);
            float[] data;
            switch (kind)
            {
                case Kind.Activate: data = Activate(rng); break;
                case Kind.Psychosis: data = Psychosis(rng); break;
                case Kind.Glitch: data = Glitch(rng); break;
                case Kind.Siren: data = Siren(rng); break;
                case Kind.Volley: data = Volley(rng); break;
                case Kind.Dock: data = Dock(rng); break;
                // Crash is also the fallback for any kind without its own case.
                default: data = Crash(rng); break;
            }
            Finish(data);
            // Mono, 44.1 kHz and not streamed. The sample count sets the clip length: 44100
            // samples is one second.
            AudioClip clip = AudioClip.Create("Sandevistan_" + kind.ToString(), data.Length, 1, Rate, false);
            clip.SetData(data, 0);
            // Keeps the clip from being freed by an unused-asset sweep while it sits in the cache.
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return clip;
        }

        static void Finish(float[] d)
        {
            // Starting above zero keeps the gain finite on an all-silent buffer.
            float peak = 0.0001f;
            for (int i = 0; i < d.Length; i++)
            {
                // Tanh soft-clips loud peaks: an input of 1.0 becomes tanh(1.4) ≈ 0.885.
                d[i] = (float)Math.Tanh(d[i] * 1.4);
                peak = Math.Max(peak, Math.Abs(d[i]));
            }
            // Every clip therefore peaks at 0.8. If 0.885 is the peak, the gain is about 0.904.
            float gain = 0.8f / peak;
            for (int i = 0; i < d.Length; i++) d[i] *= gain;
        }

        /// <summary>
        /// Uniform noise in [-1, 1).
        /// </summary>
        static double Noise(System.Random r) { return r.NextDouble() * 2.0 - 1.0; }

        /// <summary>
        /// Maps the fractional part of phase to [-1, 1): phase 2.25 gives -0.5.
        /// </summary>
        static double Saw(double phase) { return 2.0 * (phase - Math.Floor(phase)) - 1.0; }

        // rising glide from 90Hz up four octaves over 600ms with a noise
        // hum, a sub thud and a click at the start
        static float[] Activate(System.Random r)
        {
            // 0.95 s, which is the 0.6 s glide plus the 0.35 s fade-out in body.
            int n = 41895;
            float[] d = new float[n];
            double phase = 0, sub = 0;
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)Rate;
                double f = Math.Min(1.0, t / 0.6);
                // 90·16^f, so the pitch is 360 Hz halfway through the glide and 1440 Hz at the
                // end.
                double hz = 90 * Math.Pow(16, f);
                // Accumulating phase rather than using hz·t keeps the waveform continuous while
                // the frequency changes.
                phase += hz / Rate;
                double val = 0.5 * Saw(phase) + 0.5 * Math.Sin(2 * Math.PI * phase);
                double trem = 1 + 0.3 * Math.Sin(2 * Math.PI * 28 * t);
                double body = Math.Min(1.0, t / 0.03) * (t < 0.6 ? 1 : Math.Max(0, 1 - (t - 0.6) / 0.35));
                double haptic = val * trem * body * 0.45;
                double smoothing = 0.05 + 0.5 * f;
                // One-pole low-pass on noise. The coefficient rises with f, so the hum gets
                // brighter as the glide climbs.
                sub += smoothing * (Noise(r) - sub);
                double hum = sub * 1.6 * body * (0.3 + f);
                double thud = Math.Sin(2 * Math.PI * 55 * t) * Math.Exp(-t * 14) * 0.9;
                double click = t < 0.012 ? Noise(r) * (1 - t / 0.012) : 0;
                d[i] = (float)(haptic + hum + thud + click);
            }
            return d;
        }

        // two detuned saws, sample-held and quantized, pulsed, with
        // decaying bell hits and gated breath noise
        static float[] Psychosis(System.Random r)
        {
            // 1.5 s; envA reaches zero exactly at the end.
            int n = 66150;
            float[] d = new float[n];
            double phaseA = 0, phaseB = 0, held = 0;
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)Rate;
                phaseA += 62.0 / Rate;
                // 62 Hz against 65.7 Hz beats at 3.7 Hz.
                phaseB += 65.7 / Rate;
                double sawMix = 0.5 * Saw(phaseA) + 0.5 * Saw(phaseB);
                // Holding each value for 6 samples and rounding to twelfths gives a gritty,
                // stepped tone.
                if (i % 6 == 0) held = Math.Round(sawMix * 12) / 12;
                // An 18 Hz gate that stays open while the sine is above -0.2 and otherwise drops
                // to a quarter.
                double pulse = Math.Sin(2 * Math.PI * 18 * t) > -0.2 ? 1 : 0.25;
                double envA = Math.Min(1, t / 0.08) * Math.Min(1, (1.5 - t) / 0.4);
                double glass = 0;
                // Bell onsets in seconds; each hit starts only once t passes its offset.
                foreach (double o in new double[] { 0, 0.42, 0.84, 1.2 })
                    if (t >= o) glass += Math.Sin(2 * Math.PI * 48 * (t - o)) * Math.Exp(-(t - o) * 16) * 1.1;
                double breath = Noise(r) * 0.12 * (Math.Sin(2 * Math.PI * 7 * t) > 0 ? 1 : 0.3) * envA;
                d[i] = (float)(held * 0.5 * pulse * envA + glass + breath);
            }
            return d;
        }

        // bitcrushed square and noise, jumping to a random pitch every 970 samples
        static float[] Glitch(System.Random r)
        {
            // 0.22 s. The starting 800 Hz is replaced at sample 0 by the first random pitch.
            int n = 9702;
            float[] d = new float[n];
            double phase = 0, hz = 800;
            int step = 970;
            for (int i = 0; i < n; i++)
            {
                // The new pitch is uniform between 300 and 2500 Hz.
                if (i % step == 0) hz = 300 + r.NextDouble() * 2200;
                phase += hz / Rate;
                double t = i / (double)Rate;
                double raw = ((phase - Math.Floor(phase)) < 0.5 ? 1 : -1) * 0.6 + Noise(r) * 0.3;
                double levels = 4;
                // Rounds to quarter steps: raw 0.66 becomes round(2.64)/4 = 0.75.
                double crushed = Math.Round(raw * levels) / levels;
                // A 2 ms attack prevents a pop, then the sound decays as exp(-9t).
                d[i] = (float)(crushed * Math.Exp(-t * 9) * Math.Min(1, t / 0.002));
            }
            return d;
        }

        // 3.4s siren: a rumbling body under a wail that cycles every 760ms
        static float[] Siren(System.Random r)
        {
            // 3.4 s. The fade rises over 0.5 s and falls over the last 0.35 s.
            int n = 149940;
            float[] d = new float[n];
            double rumble = 0, phase = 0, air = 0;
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)Rate;
                double fade = Math.Min(1, t / 0.5) * Math.Min(1, (3.4 - t) / 0.35);
                // An 11 Hz wobble swings the body between 0.45 and 1.55 times its level.
                double wob = 1 + 0.55 * Math.Sin(2 * Math.PI * 11 * t);
                rumble += 0.035 * (Noise(r) - rumble);
                double body = (rumble * 5 + Math.Sin(2 * Math.PI * 62 * t) * 0.35 + Math.Sin(2 * Math.PI * 93 * t) * 0.18)
                    * wob * fade * (0.5 + 0.5 * Math.Min(1, t / 2.0));
                double cycle = 0.5 + 0.5 * Math.Sin(2 * Math.PI * t / 0.76);
                // Cycle below 1/3 gives 620 Hz, above 2/3 gives 880 Hz, and the pitch ramps
                // linearly in between, so the wail dwells at both ends.
                double hz = 620 + 260 * Math.Min(1, Math.Max(0, cycle * 3 - 1));
                phase += hz / Rate;
                double wail = (Math.Sin(2 * Math.PI * phase) + 0.35 * Math.Sin(4 * Math.PI * phase) + 0.15 * Saw(phase))
                    * 0.17 * fade;
                double raw = Noise(r);
                air += 0.2 * (raw - air);
                // Noise minus its low-passed copy leaves only the high-frequency hiss.
                double hiss = (raw - air) * 0.05 * fade;
                d[i] = (float)(body + wail + hiss);
            }
            return d;
        }

        // a sharp click, high chirps, a falling saw body and a low tail
        static float[] Dock(System.Random r)
        {
            // 0.6 s.
            int n = 26460;
            float[] d = new float[n];
            double air = 0, sawPhase = 0;
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)Rate;
                double raw = Noise(r);
                air += 0.3 * (raw - air);
                // High-passed noise that decays as exp(-110t), so it is gone within a few tens of
                // milliseconds.
                double click = (raw - air) * Math.Exp(-t * 110) * 1.4;
                double chirps = (Math.Sin(2 * Math.PI * 1900 * t) * 0.45 + Math.Sin(2 * Math.PI * 2850 * t) * 0.2)
                    * Math.Exp(-t * 16);
                // The saw pitch falls from 210 Hz toward 150 Hz.
                sawPhase += (150 + 60 * Math.Exp(-t * 10)) / Rate;
                double body = Saw(sawPhase) * Math.Exp(-t * 8)
                    * (Math.Sin(2 * Math.PI * 38 * t) > -0.3 ? 1 : 0.2) * 0.5
                    + raw * Math.Exp(-t * 22) * 0.25;
                double tail = Math.Sin(2 * Math.PI * 62 * t) * Math.Exp(-t * 18) * 1.0;
                d[i] = (float)(click + chirps + body + tail);
            }
            return d;
        }

        // four quick thuds of noise and a 140Hz thump, then a rifle report
        static float[] Volley(System.Random r)
        {
            // 1.3 s.
            int n = 57330;
            float[] d = new float[n];
            double air = 0;
            // Thud start times in seconds, 70 ms apart; the rifle report follows at 0.28 s.
            double[] onsets = { 0, 0.07, 0.14, 0.21 };
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)Rate;
                double thud = 0;
                foreach (double onset in onsets)
                {
                    double a = t - onset;
                    if (a < 0) continue;
                    // Noise is drawn once per active onset, so overlapping thuds get independent
                    // noise.
                    thud += (Noise(r) * Math.Exp(-a * 70) * 0.9 + Math.Sin(2 * Math.PI * 140 * a) * Math.Exp(-a * 30) * 0.8);
                }
                double shot = t - 0.28;
                double rifle = 0;
                if (shot >= 0)
                {
                    // The rifle's pitch drops from 48 Hz to 28 Hz over its first third of a second
                    // and then holds.
                    rifle = Math.Sin(2 * Math.PI * (48 - 20 * Math.Min(1, shot * 3)) * shot) * Math.Exp(-shot * 7) * 1.3;
                    air += 0.06 * (Noise(r) - air);
                    rifle += air * 2.2 * Math.Exp(-shot * 4);
                }
                d[i] = (float)(thud + rifle);
            }
            return d;
        }

        /// <summary>
        /// A 1.1 s crash: a tone diving in pitch, fluttering noise and a 42 Hz hit.
        /// </summary>
        static float[] Crash(System.Random r)
        {
            int n = 48510;
            float[] d = new float[n];
            double phase = 0, air = 0;
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)Rate;
                // Exponential glide from 900 Hz to 35 Hz over 0.9 s, held after that. At 0.45 s it
                // is about 177 Hz, the geometric mean of the two.
                double hz = 900 * Math.Pow(35.0 / 900, Math.Min(1.0, t / 0.9));
                phase += hz / Rate;
                double diveEnv = Math.Exp(-t * 3.2);
                double fall = (0.6 * Math.Sin(2 * Math.PI * phase) + 0.4 * Saw(phase)) * diveEnv * 0.6;
                air += 0.12 * (Noise(r) - air);
                double flutter = air * 2 * Math.Exp(-t * 7);
                double hit = Math.Sin(2 * Math.PI * 42 * t) * Math.Exp(-t * 9) * 1.0;
                d[i] = (float)(fall + flutter + hit);
            }
            return d;
        }
    }
}
