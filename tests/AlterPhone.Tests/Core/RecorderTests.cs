/*
 * Checks CallRecorder, which writes remote and local 16 kHz, 16-bit PCM into a WAV file, either
 * mixed to mono or interleaved as stereo, and it checks PcmResampler. The header is checked field
 * by field. The remote backlog is capped at one second, and writes after Dispose are dropped. File
 * names are built from the call time and tokens, with bad characters replaced.
 */
using System.Text;
using AlterPhone.Core.Recording;

namespace AlterPhone.Tests.Core;

public class RecorderTests
{
    [Theory]
    [InlineData(false, new short[] { 101, 202, short.MaxValue, short.MinValue })]
    [InlineData(true, new short[] { 1, 100, 2, 200, short.MaxValue, 10, -10, short.MinValue })]
    public void WritesWavMonoMixOrStereoTracks(bool stereo, short[] samples)
    {
        var path = Path.Combine(TestEnv.NewDir(), "rec", "call.wav");
        using (var rec = new CallRecorder(path, stereo))
        {
            rec.WriteRemote([100, 200, 10, short.MinValue]);
            rec.WriteLocal([1, 2, short.MaxValue, -10]);
            // Duration counts frames at 16000 per second: 4 frames give 0.25 ms.
            Assert.Equal(TimeSpan.FromSeconds(4 / 16000d), rec.Duration);
        }

        var wav = File.ReadAllBytes(path);
        var ch = stereo ? 2 : 1;
        Assert.Equal("RIFF|WAVEfmt |data", string.Join("|", Encoding.ASCII.GetString(wav, 0, 4), Encoding.ASCII.GetString(wav, 8, 8), Encoding.ASCII.GetString(wav, 36, 4)));
        Assert.Equal((36 + 8 * ch, 16, 1, ch, 16000, 32000 * ch, 2 * ch, 16, 8 * ch),
            (BitConverter.ToInt32(wav, 4), BitConverter.ToInt32(wav, 16), BitConverter.ToInt16(wav, 20), (int)BitConverter.ToInt16(wav, 22),
             BitConverter.ToInt32(wav, 24), BitConverter.ToInt32(wav, 28), (int)BitConverter.ToInt16(wav, 32), (int)BitConverter.ToInt16(wav, 34), BitConverter.ToInt32(wav, 40)));
        Assert.Equal(44 + 8 * ch, wav.Length);
        Assert.Equal(samples, Enumerable.Range(0, samples.Length).Select(i => BitConverter.ToInt16(wav, 44 + 2 * i)));
    }

    [Fact]
    public void RemoteBacklogKeepsTheLatestSecondAndWritesAfterCloseAreDropped()
    {
        var path = Path.Combine(TestEnv.NewDir(), "call.wav");
        var rec = new CallRecorder(path, stereo: true);
        // 16005 remote samples against one local sample: only the latest 16000 are kept, so
        // samples 0–4 are dropped and the single stereo frame pairs local 0 with remote 5, at byte
        // 46.
        rec.WriteRemote(Enumerable.Range(0, 16005).Select(i => (short)i).ToArray());
        rec.WriteLocal([0]);
        rec.Dispose();
        // Dropped after Dispose: the file still holds one 4-byte frame, 48 bytes in all.
        rec.WriteLocal([0]);
        var wav = File.ReadAllBytes(path);
        Assert.Equal((48, (short)5), (wav.Length, BitConverter.ToInt16(wav, 46)));
    }

    [Fact]
    public void FileNameFillsTokensAndReplacesBadCharacters() =>
        Assert.Equal("2026-03-05_09-07-01_a_b_in_+7 495.wav",
            CallRecorder.BuildFileName(" ", new DateTime(2026, 3, 5, 9, 7, 1), "a/b", "in", "+7 495"));
}

public class ResamplerTests
{
    [Theory]
    [InlineData(8000, 16000, new short[] { 0, 100, -200 }, new short[] { 0, 50, 100, -50, -200, -200 })]
    [InlineData(16000, 8000, new short[] { 0, 50, 100, 150, 7 }, new short[] { 0, 100 })]
    [InlineData(8000, 8000, new short[] { 1, 2 }, new short[] { 1, 2 })]
    public void ResampleInterpolatesLinearly(int from, int to, short[] pcm, short[] expected) =>
        Assert.Equal(expected, AlterPhone.Core.Audio.PcmResampler.Resample(pcm, from, to));
}
