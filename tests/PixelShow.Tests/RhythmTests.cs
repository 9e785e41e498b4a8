/*
 * Feeds synthetic sine waves through RhythmEngine and checks which of its bands lights up, the
 * volume it reports and how often it emits frames. Feed takes raw PCM or float bytes in a NAudio
 * WaveFormat and raises Frame; Analyze works directly on float samples.
 */
using NAudio.Wave;

namespace PixelShow.Tests;

public class RhythmTests
{
    /// <summary>
    /// Sample i is amp × sin(2π × hz × i / rate).
    /// </summary>
    private static float[] Sine(double hz, int rate, int count, double amp)
        => Enumerable.Range(0, count).Select(i => (float)(amp * Math.Sin(2 * Math.PI * hz * i / rate))).ToArray();

    /// <summary>
    /// Gives the first band that holds the maximum.
    /// </summary>
    private static int Loudest(byte[] bands) => Array.IndexOf(bands, bands.Max());

    [Fact]
    public void CapturedBytesGiveAFrameEvery100MsWithTheSoundsBand()
    {
        var engine = new RhythmEngine();
        var frames = new List<(byte[] Bands, int Volume)>();
        engine.Frame += (b, v) => frames.Add((b, v));

        // One second of a 100 Hz sine as 16-bit stereo PCM, in 10 ms packets as WASAPI delivers them.
        float[] low = Sine(100, 48000, 48000, 0.5);
        // Each sample is written twice, as the left and right 16-bit values.
        byte[] pcm = low.SelectMany(s => BitConverter.GetBytes((short)(s * 32767)).Concat(BitConverter.GetBytes((short)(s * 32767)))).ToArray();
        // 1920 bytes is 480 stereo 16-bit frames, which is 10 ms at 48 kHz.
        for (int o = 0; o < pcm.Length; o += 1920)
            engine.Feed(new WaveFormat(48000, 16, 2), pcm.Skip(o).Take(1920).ToArray(), 1920);
        // 48000 samples at one frame per 100 ms give 10 frames.
        Assert.Equal(10, frames.Count);
        // The 100 Hz tone peaks in band 1 and leaves band 9 at zero.
        Assert.Equal(1, Loudest(frames[9].Bands));
        Assert.Equal(0, frames[9].Bands[9]);
        Assert.InRange(frames[9].Volume, 78, 86);

        // Half a second of an 8 kHz sine as mono IEEE float.
        float[] high = Sine(8000, 44100, 22050, 0.5);
        var raw = new byte[high.Length * 4];
        Buffer.BlockCopy(high, 0, raw, 0, raw.Length);
        engine.Feed(WaveFormat.CreateIeeeFloatWaveFormat(44100, 1), raw, raw.Length);
        // 22050 samples at 44100 Hz are 0.5 s, adding 5 frames to the earlier 10.
        Assert.Equal(15, frames.Count);
        // The 8 kHz tone moves the peak to band 9 and leaves band 1 at zero.
        Assert.Equal(9, Loudest(frames[14].Bands));
        Assert.Equal(0, frames[14].Bands[1]);
    }

    [Fact]
    public void SilenceGivesNothingAndSensitivityRaisesTheLevels()
    {
        // Silence gives zero in every band and zero volume.
        Assert.All(RhythmEngine.Analyze(new float[2048], 48000, 10, out int silent), b => Assert.Equal(0, b));
        Assert.Equal(0, silent);

        float[] quiet = Sine(1000, 48000, 2048, 0.05);
        byte[] low = RhythmEngine.Analyze(quiet, 48000, 2, out int lowVolume);
        // The same quiet tone analysed with 8 instead of 2 as the third argument must raise both
        // its loudest band and its volume.
        byte[] high = RhythmEngine.Analyze(quiet, 48000, 8, out int highVolume);
        int band = Loudest(high);
        Assert.True(high[band] > low[band], $"{high[band]} <= {low[band]}");
        Assert.True(highVolume > lowVolume, $"{highVolume} <= {lowVolume}");
    }
}
