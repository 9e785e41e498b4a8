/*
 * Lets the user pick an opaque RGB colour from a palette of sixteen swatches or with three red,
 * green and blue slider-and-number pairs, with the starting colour shown beside the new one. Pick
 * builds the form, shows it modally and returns Chosen only on OK. A swatch click goes through
 * SetColor, which writes all six controls while _syncing is set. A moved slider copies its value
 * into its number box, and that box's handler sets the slider and repaints the preview, so the
 * number boxes hold the value that Chosen reads.
 */
namespace PixelShow;

/// <summary>
/// Kleur kiezen: een vast palet van kleuren die goed op een LED-scherm staan, en rood, groen en
/// blauw los in te stellen. Huidig en Nieuw staan naast elkaar.
/// </summary>
internal sealed class ColorPickerForm : Form
{
    private static readonly Color[] Palette =
    [
        Color.FromArgb(255, 0, 0), Color.FromArgb(255, 128, 0), Color.FromArgb(255, 255, 0), Color.FromArgb(128, 255, 0),
        Color.FromArgb(0, 255, 0), Color.FromArgb(0, 255, 128), Color.FromArgb(0, 255, 255), Color.FromArgb(0, 128, 255),
        Color.FromArgb(0, 0, 255), Color.FromArgb(128, 0, 255), Color.FromArgb(255, 0, 255), Color.FromArgb(255, 0, 128),
        Color.FromArgb(255, 255, 255), Color.FromArgb(192, 192, 192), Color.FromArgb(128, 128, 128), Color.FromArgb(0, 0, 0),
    ];

    /// <summary>
    /// Index 0, 1 and 2 are red, green and blue in both arrays.
    /// </summary>
    private readonly NumericUpDown[] _rgb = new NumericUpDown[3];
    private readonly TrackBar[] _bars = new TrackBar[3];
    private readonly Panel _new;
    /// <summary>
    /// True while SetColor writes the controls, so their handlers neither copy values across nor
    /// repaint halfway.
    /// </summary>
    private bool _syncing;

    /// <summary>De gekozen kleur, altijd ondoorzichtig.</summary>
    public Color Chosen => Color.FromArgb((int)_rgb[0].Value, (int)_rgb[1].Value, (int)_rgb[2].Value);

    /// <summary>Toont de dialoog; null als de gebruiker annuleert.</summary>
    public static Color? Pick(IWin32Window owner, Color current)
    {
        using var form = new ColorPickerForm(current);
        return form.ShowDialog(owner) == DialogResult.OK ? form.Chosen : null;
    }

    private ColorPickerForm(Color current)
    {
        Ui.Dialog(this, "Kleur kiezen", 356, 300);
        for (int i = 0; i < Palette.Length; i++)
        {
            var color = Palette[i];
            // Two rows of eight: swatch i goes to column i % 8 and row i / 8, so index 9 lands at
            // x 12 + 42 = 54, y 12 + 34 = 46.
            var swatch = new Panel
            {
                BackColor = color, BorderStyle = BorderStyle.FixedSingle, Cursor = Cursors.Hand,
                Size = new Size(36, 28), Location = new Point(12 + i % 8 * 42, 12 + i / 8 * 34),
            };
            swatch.Click += (_, _) => SetColor(color);
            // A double click picks the colour and closes the dialog with OK in one step.
            swatch.DoubleClick += (_, _) => { SetColor(color); DialogResult = DialogResult.OK; };
            Controls.Add(swatch);
        }
        string[] names = ["R:", "G:", "B:"];
        for (int i = 0; i < 3; i++)
        {
            int y = 92 + i * 40;
            var label = new Label { Text = names[i], AutoSize = true, Location = new Point(12, y + 6) };
            _bars[i] = new TrackBar { Minimum = 0, Maximum = 255, TickStyle = TickStyle.None, Location = new Point(36, y), Width = 230 };
            _rgb[i] = new NumericUpDown { Minimum = 0, Maximum = 255, Location = new Point(276, y + 3), Width = 68 };
            // A copy per pass, because the lambdas would otherwise all share the loop variable and
            // see 3 when they run.
            int c = i;
            // Only the number box is updated here; its own handler then repaints the preview.
            _bars[i].ValueChanged += (_, _) => { if (!_syncing) _rgb[c].Value = _bars[c].Value; };
            _rgb[i].ValueChanged += (_, _) => { if (!_syncing) { _bars[c].Value = (int)_rgb[c].Value; ShowNew(); } };
            Controls.AddRange([label, _bars[i], _rgb[i]]);
        }
        var currentLabel = new Label { Text = "Huidig", AutoSize = true, Location = new Point(12, 218) };
        // Alpha is dropped so Huidig shows the same opaque colour that Chosen would give.
        var currentSwatch = new Panel
        {
            BackColor = Color.FromArgb(current.R, current.G, current.B), BorderStyle = BorderStyle.FixedSingle,
            Location = new Point(12, 236), Size = new Size(60, 24),
        };
        var newLabel = new Label { Text = "Nieuw", AutoSize = true, Location = new Point(80, 218) };
        _new = new Panel { BorderStyle = BorderStyle.FixedSingle, Location = new Point(80, 236), Size = new Size(60, 24) };
        var ok = Ui.DlgBtn("OK", DialogResult.OK, 150, 264, 92);
        var cancel = Ui.DlgBtn("Annuleren", DialogResult.Cancel, 252, 264, 92);
        AcceptButton = ok; CancelButton = cancel;
        Controls.AddRange([currentLabel, currentSwatch, newLabel, _new, ok, cancel]);
        // Done last, so that all controls exist and Nieuw starts out equal to Huidig.
        SetColor(current);
    }

    private void SetColor(Color color)
    {
        int[] parts = [color.R, color.G, color.B];
        // The boxes and sliders are set together, so their change handlers must not echo.
        _syncing = true;
        try
        {
            for (int i = 0; i < 3; i++) { _rgb[i].Value = parts[i]; _bars[i].Value = parts[i]; }
        }
        finally { _syncing = false; }
        ShowNew();
    }

    private void ShowNew() => _new.BackColor = Chosen;
}
