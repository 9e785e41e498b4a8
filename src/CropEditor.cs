/*
 * Builds a modal dialog around a CropCanvas that shows one source frame. It offers preset framings
 * and an aspect lock, and for animated input it adds a frame slider plus range, step and speed
 * fields. Every change ends in UpdatePreview, which crops frames to display size through
 * ImageTools and hands them to the PreviewBox. Canvas drags update the preview straight away,
 * while the numeric fields go through a 200 ms debounce timer. OK stores the current settings in
 * Result, and the form owns the preview bitmaps and disposes them when they are replaced and when
 * it closes.
 */
using System.Drawing.Drawing2D;

namespace PixelShow;

/// <summary>
/// Bedraadt de uitsnede-editor: aan de ene kant de volledige afbeelding met het kader erin,
/// aan de andere kant een verkleinde weergave van wat het display ervan te zien krijgt.
/// </summary>
internal sealed class CropEditorForm : Form
{
    private readonly IReadOnlyList<Bitmap> _frames;
    private readonly IReadOnlyList<int> _delays;
    private readonly int _dispW;
    private readonly int _dispH;
    private readonly bool _smooth;
    /// <summary>
    /// Blocks Schedule, UpdatePreview and the forced aspect in the lock handler until the
    /// constructor has finished setting the starting values.
    /// </summary>
    private bool _loading = true;

    private readonly CropCanvas _canvas = new() { Dock = DockStyle.Fill, MinimumSize = new Size(300, 200) };
    private readonly PreviewBox _preview = new();
    private readonly Label _info = new() { AutoSize = true, MaximumSize = new Size(360, 0) };
    private readonly CheckBox _lock = new() { Text = "Verhouding van het display vasthouden", AutoSize = true, Checked = true };
    private readonly TrackBar _frameBar = new() { Minimum = 0, Maximum = 0, Width = 380, TickStyle = TickStyle.None, AutoSize = false, Height = 26 };
    private readonly Label _frameLabel = new() { AutoSize = true };
    private readonly NumericUpDown _from = new() { Minimum = 1, Maximum = 1, Value = 1, Width = 65 };
    private readonly NumericUpDown _to = new() { Minimum = 1, Maximum = 1, Value = 1, Width = 65 };
    private readonly NumericUpDown _step = new() { Minimum = 1, Maximum = 50, Value = 1, Width = 55 };
    private readonly NumericUpDown _speed = new() { Minimum = 10, Maximum = 1000, Increment = 10, Value = 100, Width = 70 };
    private readonly System.Windows.Forms.Timer _debounce = new() { Interval = 200 };
    /// <summary>
    /// Holds the bitmaps the PreviewBox is currently showing; the list is replaced as a whole,
    /// never edited in place.
    /// </summary>
    private List<Bitmap> _previewFrames = [];

    public CropSettings? Result { get; private set; }

    public CropEditorForm(IReadOnlyList<Bitmap> frames, IReadOnlyList<int> delays, int dispW, int dispH, bool smooth,
        CropSettings? initial, FitMode startMode)
    {
        Load += (_, _) => Loc.Attach(this);

        _frames = frames;
        _delays = delays;
        _dispW = dispW;
        _dispH = dispH;
        _smooth = smooth;

        Text = "Uitsnede kiezen";
        ClientSize = new Size(800, 720);
        MinimumSize = new Size(680, 640);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { /* ignored */ }

        var intro = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = false,
            Height = 48,
            Padding = new Padding(8, 6, 8, 0),
            Text = "Sleep het oranje kader om het te verplaatsen, sleep een hoek om het groter of kleiner te maken, of scroll met het wiel om in of uit te zoomen. "
                + "Het kader mag buiten het beeld komen: dat deel wordt zwart.",
        };

        var bottom = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(8),
        };

        var presets = Row(
            Btn("Passend", () => Preset(true, _canvas.SetFit)),
            Btn("Vullen", () => Preset(true, _canvas.SetFill)),
            Btn("Hele plaatje uitrekken", () => Preset(false, _canvas.SetWhole)),
            _lock);
        _lock.Margin = new Padding(12, 6, 0, 0);

        var frameRow = Row(new Label { Text = "Beeld bekijken:", AutoSize = true, Margin = new Padding(0, 6, 0, 0) }, _frameBar, _frameLabel);
        _frameLabel.Margin = new Padding(0, 6, 0, 0);

        var animRow = Row(
            new Label { Text = "Van beeld:", AutoSize = true, Margin = new Padding(0, 6, 0, 0) }, _from,
            new Label { Text = "tot beeld:", AutoSize = true, Margin = new Padding(8, 6, 0, 0) }, _to,
            new Label { Text = "elk n-de beeld:", AutoSize = true, Margin = new Padding(8, 6, 0, 0) }, _step,
            new Label { Text = "Snelheid (%):", AutoSize = true, Margin = new Padding(8, 6, 0, 0) }, _speed);

        // Voorbeeld zo dat het display groot in beeld komt, maar het schermpje zelf past ook nog.
        var previewZoom = Math.Clamp(Math.Min(388 / Math.Max(1, dispW), 160 / Math.Max(1, dispH)), 1, 8);
        _preview.Size = new Size(dispW * previewZoom + 4, dispH * previewZoom + 4);

        var previewRow = Row(
            new Label { Text = "Zo komt het op het display:", AutoSize = true, Margin = new Padding(0, 4, 8, 0) },
            _preview,
            _info);
        _info.Margin = new Padding(8, 4, 0, 0);

        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Annuleren", DialogResult = DialogResult.Cancel, AutoSize = true };
        AcceptButton = ok;
        CancelButton = cancel;
        // Result is set only here, so closing with Cancel leaves it null.
        ok.Click += (_, _) => Result = BuildSettings();
        var buttonRow = Row(ok, cancel);

        var animated = frames.Count > 1;
        bottom.Controls.Add(presets);
        if (animated) { bottom.Controls.Add(frameRow); bottom.Controls.Add(animRow); }
        bottom.Controls.Add(previewRow);
        bottom.Controls.Add(buttonRow);

        // The canvas is added first so that WinForms docks the later Top and Bottom panels before
        // it, and the Fill canvas takes the space that is left.
        Controls.Add(_canvas);
        Controls.Add(intro);
        Controls.Add(bottom);

        // The aspect must be set before Image, because the Image setter calls UpdateView, which
        // uses the aspect to size the margin around the picture.
        _canvas.Aspect = (double)dispW / dispH;
        _canvas.Image = frames[0];

        if (animated)
        {
            _frameBar.Maximum = frames.Count - 1;
            _from.Maximum = frames.Count;
            _to.Maximum = frames.Count;
            _to.Value = frames.Count;
            _frameLabel.Text = $"1 / {frames.Count}";
        }

        if (initial is not null)
        {
            _lock.Checked = initial.LockAspect;
            // The canvas lock is set before Crop so that ClampCrop shrinks an oversized stored
            // rectangle with or without keeping its ratio, as saved.
            _canvas.LockAspect = initial.LockAspect;
            _canvas.Crop = initial.Rect;
            if (animated)
            {
                // Stored frames are zero-based and the fields are one-based. The lower bound for
                // _to is _from, so a saved range can never come out inverted; for example,
                // FirstFrame 4 shows as 5.
                _from.Value = Math.Clamp(initial.FirstFrame + 1, 1, frames.Count);
                _to.Value = Math.Clamp(initial.LastFrame + 1, (int)_from.Value, frames.Count);
                _step.Value = Math.Clamp(initial.FrameStep, 1, 50);
                _speed.Value = Math.Clamp(initial.SpeedPercent, 10, 1000);
            }
        }
        else
        {
            switch (startMode)
            {
                case FitMode.Fill: _canvas.SetFill(); break;
                // Stretch turns the lock off because SetWhole is the one preset that may leave the
                // display ratio.
                case FitMode.Stretch: _lock.Checked = false; _canvas.LockAspect = false; _canvas.SetWhole(); break;
                default: _canvas.SetFit(); break;
            }
        }

        // final is false while dragging, which gives a cheap one-frame preview. It is true on
        // release, on a preset or on the wheel, which builds the full animation.
        _canvas.CropChanged += final => UpdatePreview(final);
        _lock.CheckedChanged += (_, _) =>
        {
            _canvas.LockAspect = _lock.Checked;
            // ForceAspect keeps the current width and centre and works out the height again from
            // the aspect.
            if (_lock.Checked && !_loading) _canvas.ForceAspect();
        };
        _frameBar.ValueChanged += (_, _) =>
        {
            // The Image setter works out the view margins again and clamps the crop into the new
            // view.
            _canvas.Image = _frames[_frameBar.Value];
            _frameLabel.Text = $"{_frameBar.Value + 1} / {_frames.Count}";
        };
        // Each handler pulls the other bound along to keep from ≤ to. The nested ValueChanged it
        // triggers finds the range already consistent and only schedules again.
        _from.ValueChanged += (_, _) => { if (_to.Value < _from.Value) _to.Value = _from.Value; Schedule(); };
        _to.ValueChanged += (_, _) => { if (_from.Value > _to.Value) _from.Value = _to.Value; Schedule(); };
        _step.ValueChanged += (_, _) => Schedule();
        _speed.ValueChanged += (_, _) => Schedule();

        // Schedule restarts the timer on every change, so only one full preview runs, 200 ms after
        // the last change in a burst.
        _debounce.Tick += (_, _) => { _debounce.Stop(); UpdatePreview(true); };
        FormClosed += (_, _) =>
        {
            _debounce.Dispose();
            ImageTools.DisposeAll(_previewFrames);
        };

        _loading = false;
        Shown += (_, _) => UpdatePreview(true);
    }

    /// <summary>
    /// The canvas lock is also set directly because CheckedChanged does not fire when the box
    /// already has that value, and apply must see the right lock.
    /// </summary>
    private void Preset(bool lockAspect, Action apply)
    {
        _lock.Checked = lockAspect;
        _canvas.LockAspect = lockAspect;
        apply();
    }

    /// <summary>
    /// Restarting the timer pushes the pending preview back instead of queuing another one.
    /// </summary>
    private void Schedule()
    {
        if (_loading) return;
        _debounce.Stop();
        _debounce.Start();
    }

    /// <summary>
    /// Turns the one-based field values into zero-based frame indices.
    /// </summary>
    private CropSettings BuildSettings() => new()
    {
        Rect = _canvas.Crop,
        LockAspect = _lock.Checked,
        FirstFrame = (int)_from.Value - 1,
        LastFrame = (int)_to.Value - 1,
        FrameStep = (int)_step.Value,
        SpeedPercent = (int)_speed.Value,
    };

    private void UpdatePreview(bool full)
    {
        if (_loading) return;
        var settings = BuildSettings();
        var frames = new List<Bitmap>();
        List<int> delays;

        // A partial update, or a single-frame image, crops only the frame the slider shows, with a
        // fixed 100 ms delay. _info changes only on a full update, so it does not flicker while
        // dragging.
        if (!full || _frames.Count == 1)
        {
            var index = Math.Clamp(_frameBar.Value, 0, _frames.Count - 1);
            frames.Add(ImageTools.PrepareCrop(_frames[index], settings.Rect, _dispW, _dispH, _smooth));
            delays = [100];
            if (full) _info.Text = "Stilstaand beeld";
        }
        else
        {
            // SelectFrames returns the chosen frame indices together with their delays, both taken
            // from the settings.
            var (indices, d) = ImageTools.SelectFrames(_delays, settings);
            foreach (var i in indices) frames.Add(ImageTools.PrepareCrop(_frames[i], settings.Rect, _dispW, _dispH, _smooth));
            delays = d;
            _info.Text = $"Animatie met {frames.Count} beelden";
        }

        // The new list is handed to the preview before the old one is disposed, so the preview
        // never holds bitmaps that have already been freed.
        var old = _previewFrames;
        _previewFrames = frames;
        _preview.SetFrames(_previewFrames, delays);
        ImageTools.DisposeAll(old);
    }

    /// <summary>
    /// Lays out the given controls in one autosized row that does not wrap.
    /// </summary>
    private static FlowLayoutPanel Row(params Control[] children)
    {
        var panel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        panel.Controls.AddRange(children);
        return panel;
    }

    private static Button Btn(string text, Action onClick)
    {
        var button = new Button { Text = text, AutoSize = true };
        button.Click += (_, _) => onClick();
        return button;
    }
}

/// <summary>De uitsnede die in het bestand wordt opgeslagen, in bronpixels van het origineel.</summary>
internal sealed class CropSettings
{
    /// <summary>
    /// Rect is in source pixels and may reach past the image edges, where the display shows black.
    /// </summary>
    public RectangleF Rect { get; set; }
    public bool LockAspect { get; set; } = true;
    /// <summary>
    /// Frame indices are zero-based; the editor shows them one higher.
    /// </summary>
    public int FirstFrame { get; set; }
    public int LastFrame { get; set; }
    public int FrameStep { get; set; } = 1;
    public int SpeedPercent { get; set; } = 100;

    /// <summary>
    /// Every member is a value type, so the shallow copy is fully independent of the original.
    /// </summary>
    public CropSettings Clone() => (CropSettings)MemberwiseClone();
}
