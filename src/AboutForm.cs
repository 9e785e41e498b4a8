/*
 * Builds the information dialog from nested TableLayoutPanels. The outer table puts the animated
 * glyph beside an inner caption-and-value table, with a wrapping note and an OK button in
 * full-width rows below. Inner rows come from a local Add helper that shares a running row
 * counter, so the order of Add calls is the order on screen. The glyph bitmap is read from an
 * embedded icon resource and handed to LedIconBox, which disposes it along with itself.
 */
using System.Globalization;

namespace PixelShow;

// Application information, reachable from the help menu. In keeping with the
// product: a compact dialog with a product glyph that carries the same
// colour-cycling pixel effect as the display.
//
//   - TableLayoutPanel rather than absolute positions: the panel grows
//     (AutoSize) with its texts instead of clipping them.

public sealed class AboutForm : Form
{
    public AboutForm()
    {
        Ui.Dialog(this, "Over PixelShow", 520, 280);
        // Fully grow and shrink with the content.
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        TableLayoutPanel tbl = new()
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            Padding = new Padding(22, 20, 22, 14)
        };

        // Column 0 holds the glyph and column 1 the inner table; the note and the button span both
        // columns in rows 1 and 2.
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        // Product glyph with the same LED effect as the display.
        LedIconBox icon = new(LoadBigIcon())
        {
            Size = new Size(112, 112),
            Margin = new Padding(0, 6, 26, 0),
            Anchor = AnchorStyles.Top | AnchorStyles.Left
        };

        tbl.Controls.Add(icon, 0, 0);

        TableLayoutPanel info = new()
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            Margin = new Padding(0)
        };

        info.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        info.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        Label caption = new()
        {
            Text = "PixelShow",
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 10),
            Font = new Font(Font.FontFamily, 18f, FontStyle.Bold)
        };

        info.Controls.Add(caption, 0, 0);
        info.SetColumnSpan(caption, 2);

        // Next free row of the inner table; it starts at 1 because the title occupies row 0, and
        // Add increments it after each row.
        int row = 1;

        // The link line is added under the value only when both t and link are non-null, so
        // passing just one shows no link. The top-down, non-wrapping flow panel stacks the value
        // and its link vertically.
        void Add(string c, string v, string? t = null, string? link = null)
        {
            // Small caption on the left.
            Label cap = new()
            {
                Text = c,
                AutoSize = true,
                ForeColor = SystemColors.GrayText,
                Margin = new Padding(0, 0, 18, 10)
            };

            FlowLayoutPanel cell = new()
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Margin = new Padding(0, 0, 0, 10)
            };

            cell.Controls.Add(new Label
            {
                Text = v,
                AutoSize = true,
                Margin = new Padding(0)
            });

            if (t != null && link != null)
            {
                cell.Controls.Add(MakeLink(t, link));
            }

            info.Controls.Add(cap, 0, row);
            info.Controls.Add(cell, 1, row);
            row++;
        }

        DateTime built = AppInfo.BuildTime;

        // DateTime.MinValue shows the Dutch word for unknown; any other value is formatted with
        // the nl-NL culture, so month names come out in Dutch.
        string buildStr = built == DateTime.MinValue
            ? "onbekend"
            : built.ToString("d MMMM yyyy HH:mm",
                new CultureInfo("nl-NL"));

        Add("Versie", AppInfo.VersionDisplay);

        Add("Ontwikkeld door", "Voorbeeld Studio",
            "https://www.voorbeeldstudio.example".Replace("https://", ""),
            "https://www.voorbeeldstudio.example");

        Add("Met hulp van", "Claude",
            "https://claude.ai".Replace("https://", ""),
            "https://claude.ai");

        Add("Build", buildStr);

        tbl.Controls.Add(info, 1, 0);

        // MaximumSize with height 0 caps the width at 470 px and leaves the height free, so the
        // auto-sized label wraps onto more lines instead of widening the dialog.
        Label note = new()
        {
            Text = "PixelShow is een onafhankelijke app en niet gelieerd aan "
                   + "de fabrikant van het display.",
            Font = new Font(Font.FontFamily, 8f),
            ForeColor = SystemColors.GrayText,
            AutoSize = true,
            MaximumSize = new Size(470, 0),
            Margin = new Padding(0, 10, 0, 10)
        };

        tbl.Controls.Add(note, 0, 1);
        tbl.SetColumnSpan(note, 2);

        Button ok = Ui.DlgBtn("OK", DialogResult.OK);
        ok.Anchor = AnchorStyles.Right;
        tbl.Controls.Add(ok, 0, 2);
        tbl.SetColumnSpan(ok, 2);

        // Making the same button both Accept and Cancel lets Enter and Escape both trigger OK.
        AcceptButton = ok;
        CancelButton = ok;
        Controls.Add(tbl);
    }

    // The 128 px frame from the .ico, downsampled when drawn.
    private static Bitmap? LoadBigIcon()
    {
        // Asks the embedded PixelShow.ico for its 128 by 128 frame. A missing resource or any
        // exception yields null, and LedIconBox then paints only its background. ToBitmap makes a
        // separate bitmap, so the stream and the Icon can be disposed on return.
        try
        {
            using Stream? s =
                typeof(AboutForm).Assembly.GetManifestResourceStream("PixelShow.ico");

            if (s is null)
            {
                return null;
            }

            using Icon ic = new(s, new Size(128, 128));
            return ic.ToBitmap();
        }
        catch
        {
            return null;
        }
    }

    private static LinkLabel MakeLink(string text, string url)
    {
        LinkLabel l = new()
        {
            Text = text,
            AutoSize = true,
            Margin = new Padding(0, 1, 0, 0)
        };

        // UseShellExecute lets the shell open the url in its default handler. Any failure to start
        // it is swallowed, so a click cannot raise an exception from the dialog.
        l.LinkClicked += (_, _) =>
        {
            try
            {
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(url)
                    {
                        UseShellExecute = true
                    });
            }
            catch
            {
            }
        };

        return l;
    }
}
