/*
 * Lets the user pick a video, set start, end, frames per second and size, and read that stretch
 * into frames through VideoImporter, with a preview, before OK hands the frames to the caller.
 * PickFile asks ffmpeg for the length on a worker thread and sets the end to at most five seconds.
 * Import checks the values, reads on a worker thread and stores frames, delays and name in the
 * Result properties. OK is enabled only after a successful read, and any later change to the file
 * or a number turns it off again. Closing cancels the shared token, which stops a running read.
 */
namespace PixelShow;

/// <summary>
/// Een stuk video als reeks beelden inlezen met ffmpeg: bestand, begin, einde, beelden per seconde
/// en maat kiezen, inlezen met voorbeeld, en met OK de beelden aan de aanroeper geven. Die krijgt
/// ze in <see cref="ResultFrames"/> en ruimt ze op; het venster zelf laat ze staan.
/// </summary>
internal sealed class VideoImportForm : Form
{
    /// <summary>
    /// Null when FindFfmpeg finds nothing; then the Import button stays disabled, a red note is
    /// shown and Import returns at once.
    /// </summary>
    private readonly string? _ffmpeg;
    private readonly TextBox _file = new() { ReadOnly = true, Width = 330 };
    private readonly NumericUpDown _start = Seconds(0);
    private readonly NumericUpDown _end = Seconds(5);
    private readonly NumericUpDown _fps = new() { Minimum = 1, Maximum = 30, Value = 10, Width = 55 };
    private readonly NumericUpDown _width = new() { Minimum = 8, Maximum = 512, Value = 128, Width = 60 };
    /// <summary>
    /// 0 is allowed here; Read turns it into -1 in the scale filter, so ffmpeg keeps the video's
    /// aspect ratio.
    /// </summary>
    private readonly NumericUpDown _height = new() { Minimum = 0, Maximum = 512, Value = 0, Width = 60 };
    private readonly Label _info = Ui.Note("", 500);
    private readonly PreviewBox _preview = new() { Size = new Size(500, 190) };
    private readonly Button _import;
    private readonly Button _ok = Ui.DlgBtn("OK", DialogResult.OK);
    /// <summary>
    /// Cancelled by FormClosing and passed to Read, so closing kills a running ffmpeg.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Null until PickFile gets a length; until then ShowCount leaves the length sentence out.
    /// </summary>
    private double? _duration;

    /// <summary>De ingelezen beelden; leeg zolang er niets is ingelezen.</summary>
    public List<Bitmap> ResultFrames { get; private set; } = [];
    /// <summary>
    /// Milliseconds per frame as Read computes them, one per entry of ResultFrames.
    /// </summary>
    public List<int> ResultDelays { get; private set; } = [];
    /// <summary>De naam van het videobestand zonder map en extensie.</summary>
    public string ResultName { get; private set; } = "";

    public VideoImportForm(AppSettings settings)
    {
        Ui.Dialog(this, "Video importeren", 540, 470);
        _ffmpeg = VideoImporter.FindFfmpeg(settings.FfmpegPath);
        _import = Ui.Btn("Importeren", Import);
        _import.Enabled = _ffmpeg is not null;
        _ok.Enabled = false;

        var page = Ui.Page(
            Ui.Line(Ui.Lbl("Bestand:"), _file, Ui.Btn("Kiezen...", PickFile)),
            Ui.Line(Ui.Lbl("Begin:"), _start, Ui.Lbl("Einde:", 12), _end, Ui.Lbl("Beelden per seconde:", 12), _fps),
            Ui.Line(Ui.Lbl("Breedte (px):"), _width, Ui.Lbl("Hoogte (px):", 12), _height, _import),
            Ui.Hint("Hoogte 0 houdt de verhouding van de video aan.", 500),
            _info, _preview);
        if (_ffmpeg is null)
        {
            var where = Ui.Note("Er is ffmpeg nodig om de video te lezen. Stel het in bij Instellingen > Algemeen, onder \"ffmpeg (voor video importeren)\".", 500);
            where.ForeColor = Color.DarkRed;
            page.Controls.Add(where);
            // Index 0 puts the warning above the file line.
            page.Controls.SetChildIndex(where, 0);
        }
        var cancel = Ui.DlgBtn("Annuleren", DialogResult.Cancel);
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 44 };
        // Each button is 96 wide plus an 8 pixel gap, so 104 per button: OK at 332 and Cancel at
        // 436, which ends 8 pixels from the 540 pixel edge.
        _ok.Location = new Point(540 - 2 * 104, 8);
        cancel.Location = new Point(540 - 104, 8);
        bottom.Controls.AddRange([_ok, cancel]);
        Controls.Add(page);
        Controls.Add(bottom);
        CancelButton = cancel;

        foreach (var box in new[] { _start, _end, _fps, _width, _height })
            box.ValueChanged += (_, _) => { _ok.Enabled = false; ShowCount(); };
        // Closing stops a running import; its frames are then thrown away.
        FormClosing += (_, _) => _cts.Cancel();
        ShowCount();
    }

    private static NumericUpDown Seconds(decimal value)
        => new() { Minimum = 0, Maximum = 36000, DecimalPlaces = 1, Increment = 0.5m, Value = value, Width = 70 };

    /// <summary>
    /// Example: 2.5 s at 3 fps gives 7.5, which becomes 8. Subtracting 0.001 keeps an exact product
    /// such as 50 from rounding up to 51. This is zero or negative when the end is not after the
    /// start.
    /// </summary>
    private int FrameCount => (int)Math.Ceiling((double)((_end.Value - _start.Value) * _fps.Value) - 0.001);

    /// <summary>Toont de lengte van de video en hoeveel beelden het worden (of dat het te veel zijn).</summary>
    private void ShowCount()
    {
        var text = _duration is double d ? Loc.T("Lengte van de video: ") + d.ToString("0.0") + Loc.T(" seconden. ") : "";
        int n = FrameCount;
        if (n > VideoImporter.MaxFrames)
            text += Loc.T("Dat zijn ") + n + Loc.T(" beelden; het maximum is ") + VideoImporter.MaxFrames
                + Loc.T(". Kies een korter stuk of minder beelden per seconde.");
        else if (n > 0)
            text += Loc.T("Dat worden ") + n + Loc.T(" beelden. Daarna kun je met 'Uitsnede en beeldbereik kiezen' het gewenste deel van het beeld bepalen.");
        _info.Text = text;
    }

    private async void PickFile()
    {
        using var dlg = new OpenFileDialog
        {
            Title = Loc.T("Video kiezen"),
            Filter = Loc.T("Video|*.mp4;*.mov;*.mkv;*.avi;*.webm;*.m4v;*.wmv;*.gif|Alle bestanden|*.*"),
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _file.Text = dlg.FileName;
        _ok.Enabled = false;
        _duration = null;
        if (_ffmpeg is { } ffmpeg)
        {
            var file = dlg.FileName;
            try { _duration = await Task.Run(() => VideoImporter.Duration(ffmpeg, file)); }
            catch (InvalidOperationException) { } // the import will report it
            // Meanwhile the dialog may have closed or another file may have been chosen; the end
            // value is then left alone.
            if (IsDisposed || file != _file.Text) return;
        }
        // A new video starts at its beginning and takes its first five seconds at most.
        _start.Value = 0;
        // Example: 3.46 s gives an end of 3.5, 12 s gives 5, and 0.02 s rounds to 0.0 and is
        // raised to 0.1.
        if (_duration is double d) _end.Value = Math.Min(5m, Math.Max(0.1m, Math.Round((decimal)d, 1)));
        ShowCount();
    }

    private async void Import()
    {
        if (_ffmpeg is not { } ffmpeg) return;
        if (_file.Text.Length == 0) { _info.Text = Loc.T("Kies eerst een videobestand."); return; }
        if (_end.Value <= _start.Value) { _info.Text = Loc.T("Het einde moet na het begin liggen."); return; }
        // The ShowCount call shows the too-many-frames warning instead of starting a read.
        if (FrameCount > VideoImporter.MaxFrames) { ShowCount(); return; }
        string file = _file.Text;
        // The values are copied before Task.Run, because the controls may only be read on the UI
        // thread.
        double start = (double)_start.Value, length = (double)(_end.Value - _start.Value), fps = (double)_fps.Value;
        int w = (int)_width.Value, h = (int)_height.Value;
        _import.Enabled = _ok.Enabled = false;
        _info.Text = Loc.T("Bezig met inlezen...");
        try
        {
            var (frames, delays) = await Task.Run(() => VideoImporter.Read(ffmpeg, file, start, length, fps, w, h, _cts.Token));
            // The cancel can arrive after Read has already returned its frames, so they must still
            // be disposed here.
            if (_cts.IsCancellationRequested)
            {
                // The dialog closed meanwhile and its caller has already cleaned up.
                ImageTools.DisposeAll(frames);
                return;
            }
            _preview.SetFrames(frames, delays);
            // The frames of an earlier read are disposed before they are replaced.
            ImageTools.DisposeAll(ResultFrames);
            ResultFrames = frames;
            ResultDelays = delays;
            ResultName = Path.GetFileNameWithoutExtension(file);
            // frames[0] exists because Read throws when it gets no frames.
            _info.Text = Loc.T($"Ingelezen: {frames.Count} beelden van {frames[0].Width} × {frames[0].Height} pixels.");
            _ok.Enabled = true;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (!IsDisposed)
        {
            _info.Text = Loc.T("Video lezen mislukt: ") + Loc.T(ex.Message);
        }
        finally
        {
            // This runs after success, failure and cancel alike, unless the dialog is gone.
            if (!IsDisposed) _import.Enabled = true;
        }
    }
}
