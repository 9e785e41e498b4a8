using NAudio.CoreAudioApi;
using NAudio.Dsp;
using NAudio.Wave;

namespace PixelShow;

/// <summary>
/// Muziekritme: luistert via WASAPI naar het geluid van deze pc (loopback) of naar een microfoon en
/// meldt ongeveer tien keer per seconde 11 frequentiebanden (0–255) en het volume (0–100).
/// Frame komt van de opnamedraad; de ontvanger zet het zelf door naar de UI.
/// </summary>
internal sealed class RhythmEngine : IDisposable
{
    public const int BandCount = 11;
    // FFT window of the latest mono samples (about 85 ms at 48 kHz, within one 100 ms frame).
    private const int WindowSize = 4096;
    private const double LowHz = 40, HighHz = 16000;

    private readonly float[] _ring = new float[WindowSize];
    private int _ringPos, _sinceFrame;
    private WasapiCapture? _capture;

    /// <summary>Banden (0–255) en volume (0–100), ongeveer elke 100 ms, vanaf de opnamedraad.</summary>
    public event Action<byte[], int>? Frame;

    /// <summary>Gevoeligheid van 1 (ongevoelig) tot 10 (zeer gevoelig); 5 laat het geluid zoals het is.</summary>
    public int Sensitivity { get; set; } = 5;

    public bool Running => _capture != null;

    /// <summary>De actieve afspeelapparaten (pc-geluid, via loopback) of opnameapparaten (microfoon).</summary>
    public static List<MMDevice> Devices(bool microphone)
    {
        using var enumerator = new MMDeviceEnumerator();
        return enumerator.EnumerateAudioEndPoints(microphone ? DataFlow.Capture : DataFlow.Render, DeviceState.Active).ToList();
    }

    /// <summary>Start de opname; <paramref name="device"/> null is het standaardapparaat van Windows.</summary>
    public void Start(bool microphone, MMDevice? device)
    {
        Stop();
        WasapiCapture capture = microphone
            ? (device == null ? new WasapiCapture() : new WasapiCapture(device))
            : (device == null ? new WasapiLoopbackCapture() : new WasapiLoopbackCapture(device));
        WaveFormat format = capture.WaveFormat;
        if (format.Encoding != WaveFormatEncoding.IeeeFloat && !(format.Encoding == WaveFormatEncoding.Pcm && format.BitsPerSample == 16))
        {
            capture.Dispose();
            throw new NotSupportedException($"Het geluidsformaat {format} wordt niet ondersteund.");
        }

        Array.Clear(_ring, 0, WindowSize);
        _ringPos = _sinceFrame = 0;
        capture.DataAvailable += (_, e) =>
        {
            if (_capture == capture)
                Feed(format, e.Buffer, e.BytesRecorded);
        };
        // The capture is disposed once its thread has ended; disposing earlier would join that
        // thread, which may be waiting on the UI thread inside a Frame handler.
        capture.RecordingStopped += (_, _) =>
        {
            if (_capture == capture)
                _capture = null;
            capture.Dispose();
        };
        try
        {
            capture.StartRecording();
        }
        catch
        {
            capture.Dispose();
            throw;
        }
        _capture = capture;
    }

    public void Stop()
    {
        WasapiCapture? capture = _capture;
        _capture = null;
        capture?.StopRecording();
    }

    public void Dispose() => Stop();

    /// <summary>Neemt opgenomen bytes (IEEE float of 16-bit PCM) op als mono en meldt elke 100 ms een Frame.</summary>
    internal void Feed(WaveFormat format, byte[] buffer, int count)
    {
        bool isFloat = format.Encoding == WaveFormatEncoding.IeeeFloat;
        int sampleBytes = isFloat ? 4 : 2, frameBytes = sampleBytes * format.Channels;
        for (int o = 0; o + frameBytes <= count; o += frameBytes)
        {
            float sum = 0;
            for (int c = 0; c < format.Channels; c++)
                sum += isFloat ? BitConverter.ToSingle(buffer, o + c * 4) : BitConverter.ToInt16(buffer, o + c * 2) / 32768f;
            _ring[_ringPos] = sum / format.Channels;
            _ringPos = (_ringPos + 1) % WindowSize;
            if (++_sinceFrame < format.SampleRate / 10)
                continue;
            _sinceFrame = 0;
            var window = new float[WindowSize];
            Array.Copy(_ring, _ringPos, window, 0, WindowSize - _ringPos);
            Array.Copy(_ring, 0, window, WindowSize - _ringPos, _ringPos);
            byte[] bands = Analyze(window, format.SampleRate, Sensitivity, out int volume);
            Frame?.Invoke(bands, volume);
        }
    }

    /// <summary>
    /// 11 banden (0–255), logaritmisch verdeeld over 40 Hz–16 kHz, en het volume (0–100) van de laatste
    /// 2^n samples (mono, -1..1). De gevoeligheid versterkt het geluid met Sensitivity / 5.
    /// </summary>
    internal static byte[] Analyze(float[] samples, int sampleRate, int sensitivity, out int volume)
    {
        int m = 0;
        while (2 << m <= samples.Length)
            m++;
        int n = 1 << m, offset = samples.Length - n;
        double gain = sensitivity / 5.0, sumSq = 0;
        var data = new Complex[n];
        for (int i = 0; i < n; i++)
        {
            float s = samples[offset + i];
            sumSq += s * s;
            data[i].X = (float)(s * FastFourierTransform.HannWindow(i, n));
        }
        // Volume: -50..0 dB of the amplified RMS gives 0..100.
        volume = Level(Math.Sqrt(sumSq / n) * gain, 50, 100);
        FastFourierTransform.FFT(true, m, data);
        var bands = new byte[BandCount];
        double binHz = (double)sampleRate / n;
        for (int b = 0; b < BandCount; b++)
        {
            // Bins whose centre lies in [f(b), f(b+1)); a band narrower than a bin takes its nearest bin.
            int lo = (int)Math.Round(BandEdge(b) / binHz);
            int hi = Math.Min(n / 2 - 1, Math.Max(lo, (int)Math.Round(BandEdge(b + 1) / binHz) - 1));
            double peak = 0;
            for (int k = lo; k <= hi; k++)
                peak = Math.Max(peak, Math.Sqrt(data[k].X * data[k].X + data[k].Y * data[k].Y));
            // The FFT divides by n; times 2 for one side and 2 for the Hann window, a sine of amplitude
            // A reads as A. -60..0 dB gives 0..255.
            bands[b] = (byte)Level(peak * 4 * gain, 60, 255);
        }
        return bands;
    }

    private static double BandEdge(int b) => LowHz * Math.Pow(HighHz / LowHz, (double)b / BandCount);

    // Maps an amplitude (1 = full scale) over -rangeDb..0 dB to 0..max.
    private static int Level(double amplitude, double rangeDb, int max)
        => (int)Math.Round(Math.Clamp((20 * Math.Log10(Math.Max(amplitude, 1e-9)) + rangeDb) / rangeDb, 0, 1) * max);
}
