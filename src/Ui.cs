namespace PixelShow;

/// <summary>
/// Bouwstenen voor de tabbladen en dialogen: regels, kaarten, knoppen en uitleg, zodat elke
/// pagina er hetzelfde uitziet.
/// </summary>
internal static class Ui
{
    /// <summary>Een pagina: kaarten onder elkaar, met een schuifbalk als het niet past.</summary>
    public static Control Page(params Control[] children)
    {
        var page = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, Padding = new Padding(8),
        };
        page.Controls.AddRange(children);
        return page;
    }

    /// <summary>Een kader met titel; de inhoud staat onder elkaar.</summary>
    public static GroupBox Card(string title, params Control[] children)
    {
        var box = new GroupBox { Text = title, Padding = new Padding(10, 6, 10, 8), Margin = new Padding(0, 0, 0, 10) };
        var flow = new FlowLayoutPanel
        {
            Location = new Point(box.Padding.Left, box.Padding.Top + box.Font.Height), AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false,
        };
        // The box follows its content: GroupBox.AutoSize leaves out the caption under Mono.
        flow.SizeChanged += (_, _) => box.Size = new Size(flow.Right + box.Padding.Right, flow.Bottom + box.Padding.Bottom);
        flow.Controls.AddRange(children);
        box.Controls.Add(flow);
        return box;
    }

    /// <summary>Besturingselementen naast elkaar.</summary>
    public static FlowLayoutPanel Line(params Control[] children)
    {
        var line = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false, Margin = new Padding(0, 2, 0, 2),
        };
        line.Controls.AddRange(children);
        return line;
    }

    /// <summary>Een label op de hoogte van de tekstvakken ernaast; <paramref name="indent"/> is de ruimte ervoor.</summary>
    public static Label Lbl(string text, int indent = 0)
        => new() { Text = text, AutoSize = true, Margin = new Padding(indent, 7, 3, 0) };

    public static Button Btn(string text, Action onClick)
    {
        var button = new Button { Text = text, AutoSize = true, UseVisualStyleBackColor = true, Padding = new Padding(6, 1, 6, 1) };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>Grijze uitleg die binnen <paramref name="width"/> pixels afbreekt.</summary>
    public static Label Hint(string text, int width = 600)
        => Wrapped(new Label { Text = text, ForeColor = SystemColors.GrayText, Margin = new Padding(3, 4, 3, 4) }, width);

    /// <summary>Gewone tekst die binnen <paramref name="width"/> pixels afbreekt.</summary>
    public static Label Note(string text, int width = 600)
        => Wrapped(new Label { Text = text, Margin = new Padding(3, 4, 3, 4) }, width);

    /// <summary>
    /// Geeft het label de maat van zijn afgebroken tekst, ook na vertalen; een AutoSize-label met
    /// MaximumSize meldt onder Mono de hoogte van één regel aan zijn lay-out.
    /// </summary>
    private static Label Wrapped(Label label, int width)
    {
        void Fit() => label.Size = System.Windows.Forms.TextRenderer.MeasureText(label.Text, label.Font,
            new Size(width, 0), TextFormatFlags.WordBreak);
        label.TextChanged += (_, _) => Fit();
        Fit();
        return label;
    }

    /// <summary>Een knop onderaan een dialoog die het dialoogresultaat zet.</summary>
    public static Button DlgBtn(string text, DialogResult result, int x = 0, int y = 0, int width = 96)
        => new() { Text = text, DialogResult = result, AutoSize = false, Size = new Size(width, 28), Location = new Point(x, y), UseVisualStyleBackColor = true };

    /// <summary>
    /// Zet een dialoog op: titel, vaste rand, <paramref name="width"/> × <paramref name="height"/>
    /// binnenmaat, midden boven de eigenaar, en vertaald zodra hij opent.
    /// </summary>
    public static void Dialog(Form form, string title, int width, int height)
    {
        form.Text = title;
        form.ClientSize = new Size(width, height);
        form.FormBorderStyle = FormBorderStyle.FixedDialog;
        form.MaximizeBox = false;
        form.MinimizeBox = false;
        form.ShowInTaskbar = false;
        form.StartPosition = FormStartPosition.CenterParent;
        if (AppIcon.Get() is { } icon) form.Icon = icon;
        form.Load += (_, _) => Loc.Attach(form);
    }

    /// <summary>Zwart of wit, wat het best leest op <paramref name="back"/>.</summary>
    public static Color TextOn(Color back)
        => back.R * 299 + back.G * 587 + back.B * 114 > 128_000 ? Color.Black : Color.White;

    /// <summary>Een knop in de gekozen kleur; de aanroeper kiest de kleur bij een klik.</summary>
    public static Button ColorButton(Color color)
        => new() { Text = "Kleur", AutoSize = true, UseVisualStyleBackColor = false, BackColor = color, ForeColor = TextOn(color), Padding = new Padding(6, 1, 6, 1) };
}
