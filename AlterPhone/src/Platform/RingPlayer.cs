/*
 * Plays an incoming-call ringtone. A 3.2-second phrase is synthesized once into a static sample
 * array, and LoopProvider feeds it endlessly to a WaveOut at the requested volume. Start first
 * stops any ring already playing, so it can be called repeatedly. If opening or starting the
 * device throws, the player is left stopped, and Playing then reports false.
 */
using System;
using System.Linq;
using NAudio.Wave;

namespace AlterPhone.Platform;

/// <summary>Рингтон входящего: зациклённая короткая фраза из нот G5, B5, E6.</summary>
public sealed class RingPlayer : IDisposable
{
    private const int Rate = 16000;

    private static readonly short[] Melody = Render();

    private WaveOut _out;
    private LoopProvider _loop;

    public bool Playing => _out != null;

    public void Start(string device, int volumePercent)
    {
        Stop();
        try
        {
            // Percent is clamped to 0..100, then scaled, e.g. 150 becomes 1.0 and 40 becomes 0.4.
            _loop = new LoopProvider(Melody, Math.Clamp(volumePercent, 0, 100) / 100f);
            _out = new WaveOut { DeviceNumber = SoundDevices.OutputIndex(device),
                DesiredLatency = 60 * 3, NumberOfBuffers = 3 };
            _out.Init(_loop);
            _out.Play();
        }
        catch { Stop(); }
    }

    public void Stop()
    {
        try { _out?.Stop(); } catch { }
        // Without winmm (Mono) closing the device throws as well.
        try { _out?.Dispose(); } catch { }
        _out = null;
        _loop = null;
    }

    public void Dispose() => Stop();

    /// <summary>Щипковый звук: у каждой ноты экспоненциальный спад и лёгкие обертоны.</summary>
    private static short[] Render()
    {
        // Each pair is (frequency in Hz, start time in seconds).
        var notes = new[] { (784.0, 0.0), (988.0, 0.16), (1319.0, 0.32), (988.0, 0.7), (1319.0, 0.86) };
        // 16000 * 16 / 5 = 51200 samples.
        const int total = Rate * 16 / 5; // 3.2 с
        var mix = new double[total];
        foreach (var (freq, start) in notes)
        {
            var offset = (int)(start * Rate);
            var samples = (int)(0.90 * Rate);
            // Each note lasts 0.9 s; the offset + i bound keeps every write inside mix.
            for (var i = 0; i < samples && offset + i < total; i++)
            {
                var t = i / (double)Rate;
                // Decays as e^(-5.5t), and Min(1, t*400) ramps the attack up linearly over the
                // first 1/400 s (40 samples).
                var env = Math.Exp(-t * 5.5) * Math.Min(1.0, t * 400);
                var tone = Math.Sin(2 * Math.PI * freq * t)
                    + 0.35 * Math.Sin(2 * Math.PI * freq * 2 * t)
                    + 0.12 * Math.Sin(2 * Math.PI * freq * 3 * t);
                // Overlapping notes add up, so values can exceed 1; the normalization below
                // handles that.
                mix[offset + i] += tone * env;
            }
        }
        var peak = mix.Max(Math.Abs);
        // Scales the loudest sample to 60% of full scale, 0.6 * 32767 ≈ 19660, so the mix cannot
        // clip.
        return mix.Select(v => (short)(v / peak * 0.6 * 32767)).ToArray();
    }

    /// <summary>Бесконечный цикл мелодии с заданной громкостью: позиция всегда по модулю длины.</summary>
    private sealed class LoopProvider : IWaveProvider
    {
        private short[] _samples;
        private float _volume;
        private int _sampleIndex;
        public WaveFormat WaveFormat { get; }
        public LoopProvider(short[] samples, float volume)
        {
            _samples = samples;
            _volume = volume;
            WaveFormat = new WaveFormat(Rate, 16, 1);
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            // Writes 16-bit little-endian samples; an odd final byte is left unwritten, and the
            // return value counts only whole samples, e.g. count 7 returns 6.
            for (var pos = offset; pos + 1 < offset + count; pos += 2)
            {
                var sample = (short)(_samples[_sampleIndex] * _volume);
                buffer[pos] = (byte)sample;
                buffer[pos + 1] = (byte)(sample >> 8);
                // Wraps to the start, so Read never runs out of data.
                _sampleIndex = (_sampleIndex + 1) % _samples.Length;
            }
            return count & ~1;
        }
    }
}
