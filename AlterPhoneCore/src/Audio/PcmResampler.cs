/*
 * Changes the sample rate of a mono 16-bit buffer by reading it at fractional positions and
 * blending each pair of neighbouring samples.
 */
namespace AlterPhone.Core.Audio;

/// <summary>Converts mono 16-bit PCM between sample rates by linear interpolation.</summary>
public static class PcmResampler
{
    public static short[] Resample(short[] pcm, int fromRate, int toRate)
    {
        if (fromRate == toRate || pcm.Length == 0) return pcm;
        // The length scales by toRate/fromRate in long arithmetic; 160 samples at 8000 Hz become
        // 320 at 16000 Hz, read at a step of 0.5.
        var output = new short[(int)((long)pcm.Length * toRate / fromRate)];
        var step = (double)fromRate / toRate;
        for (var i = 0; i < output.Length; i++)
        {
            var pos = i * step;
            var index = (int)pos;
            var next = Math.Min(index + 1, pcm.Length - 1);
            var frac = pos - index;
            output[i] = (short)Math.Round(pcm[index] * (1 - frac) + pcm[next] * frac);
        }
        return output;
    }
}
