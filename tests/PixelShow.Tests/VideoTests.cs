using System.Diagnostics;

namespace PixelShow.Tests;

public class VideoTests
{
    private static string Ffmpeg => VideoImporter.FindFfmpeg(null) ?? throw new InvalidOperationException("ffmpeg is not installed");

    /// <summary>A 3-second 160 x 120 test pattern at 25 frames per second.</summary>
    private static string MakeVideo(string dir)
    {
        var file = Path.Combine(dir, "pattern.mp4");
        using var p = Process.Start(new ProcessStartInfo(Ffmpeg,
            $"-hide_banner -loglevel error -y -f lavfi -i testsrc=duration=3:size=160x120:rate=25 -pix_fmt yuv420p \"{file}\"")
            { UseShellExecute = false })!;
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return file;
    }

    [Fact]
    public void VideoImportsAtChosenRangeRateAndSize()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pixelshow-video-" + Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            var file = MakeVideo(dir);
            Assert.Equal(3.0, VideoImporter.Duration(Ffmpeg, file));

            var (frames, delays) = VideoImporter.Read(Ffmpeg, file, 0.5, 2, 5, 32, 16);
            Assert.Equal(10, frames.Count);
            Assert.All(frames, f => Assert.Equal(new Size(32, 16), f.Size));
            Assert.All(delays, d => Assert.Equal(200, d));
            ImageTools.DisposeAll(frames);

            // Height 0 keeps the video's 4:3; 3 per second gives delays that round to 333/334 ms and
            // still add up to the second.
            (frames, delays) = VideoImporter.Read(Ffmpeg, file, 0, 1, 3, 40, 0);
            Assert.Equal(3, frames.Count);
            Assert.Equal(new Size(40, 30), frames[0].Size);
            Assert.Equal(1000, delays.Sum());
            ImageTools.DisposeAll(frames);

            // Something that is no video reaches the caller as ffmpeg's error.
            var text = Path.Combine(dir, "not-a-video.mp4");
            File.WriteAllText(text, "hallo");
            var ex = Assert.Throws<InvalidOperationException>(() => VideoImporter.Read(Ffmpeg, text, 0, 1, 5, 32, 16));
            Assert.StartsWith("ffmpeg meldde een fout: ", ex.Message);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void FindFfmpegPrefersTheConfiguredPathThenTheDataFolderThenPath()
    {
        var name = Path.GetFileName(Ffmpeg);
        var configured = Path.Combine(Path.GetTempPath(), "pixelshow-own-" + name);
        var own = Path.Combine(AppPaths.FfmpegDir, "build", "bin", name);
        File.WriteAllText(configured, "");
        Directory.CreateDirectory(Path.GetDirectoryName(own)!);
        File.WriteAllText(own, "");
        try
        {
            Assert.Equal(configured, VideoImporter.FindFfmpeg(configured));
            // A configured path that no longer exists falls back to the unpacked download.
            Assert.Equal(own, VideoImporter.FindFfmpeg(configured + ".weg"));
            Directory.Delete(AppPaths.FfmpegDir, true);
            // Then the one on the PATH (Debian's ffmpeg here).
            Assert.Equal("/usr/bin/ffmpeg", VideoImporter.FindFfmpeg(""));
        }
        finally
        {
            File.Delete(configured);
            if (Directory.Exists(AppPaths.FfmpegDir)) Directory.Delete(AppPaths.FfmpegDir, true);
        }
    }
}
