/*
 * Manages the picture side of the main form. Built-in demo resources, picked image files, imported
 * video and drawings all become the source frames in _srcFrames with delays in _srcDelays.
 * UpdateImagePreview turns those into display-sized frames in _imgFrames. A crop from the crop
 * editor replaces the fit mode for that step, and every new source clears it. Each time a frame
 * list is replaced, the new list is stored first and only then is the old one passed to
 * ImageTools.DisposeAll. The text preview and the enabling of the text and native-animation
 * controls are handled at the end.
 */
using System.Globalization;
using System.Reflection;
using Timer = System.Windows.Forms.Timer;

namespace PixelShow;

// Ingebouwde demo's, afbeeldingen/video's kiezen, bewerken en naar het juiste display schalen
partial class MainForm
{
	// ---------- plaatjes ----------

	void LoadDemos()
	{
		var asm = Assembly.GetExecutingAssembly();
		var found = new List<(int Order, string Label, string Resource)>();
		// Only resources whose manifest name contains the ".Assets.Demo." marker are treated as
		// demos.
		foreach (var res in asm.GetManifestResourceNames().Where(n => n.Contains(".Assets.Demo.")))
		{
			// Takes the part after the marker and drops the last extension, so
			// "X.Assets.Demo.smiley-2x4.gif" yields "smiley-2x4". A name with nothing between the
			// marker and the extension gives an empty string and is skipped below.
			var file = Path.GetFileNameWithoutExtension(res[(res.IndexOf(".Assets.Demo.", StringComparison.Ordinal) + ".Assets.Demo.".Length)..]);
			if (file.Length != 0)
			{
				found.Add(DemoLabel(file, res));
			}
		}
		// Labels are translated before sorting, so names are ordered alphabetically by their
		// displayed text within each group: plain demos (0), then Kerst demos (1), then
		// matrix-size demos (2).
		foreach (var (_, label, res) in found.Select(i => (i.Order, Label: Loc.T(i.Label), i.Resource)).OrderBy(i => i.Order).ThenBy(i => i.Label, StringComparer.CurrentCultureIgnoreCase))
		{
			_demoBox.Items.Add(new DemoItem(label, res));
		}
		// Guarded so that an empty demo list is left without a selection.
		if (_demoBox.Items.Count > 0)
		{
			_demoBox.SelectedIndex = 0;
		}
	}

	/// <summary>Mooie naam voor een demobestand; naar matrixmaat genoemde demo's komen achteraan, begrijpelijk geformuleerd.</summary>
	static (int Order, string Label, string Resource) DemoLabel(string file, string resource)
	{
		// Upper-cases only the first character; an empty string comes back unchanged.
		string Cap(string t) => t.Length == 0 ? t : char.ToUpper(t[0], CultureInfo.CurrentCulture) + t[1..];
		// Matches only single-digit sizes at the end. "smiley-2x4" gives rows 2 and cols 4, with
		// the label "Smiley (voor 2 rijen × 4 kolommen)" in group 2. "smiley-10x4" does not match
		// and falls through to the plain case.
		var m = System.Text.RegularExpressions.Regex.Match(file, @"^(.+)-(\d)x(\d)$");
		if (m.Success)
		{
			int rows = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), cols = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
			return (2, $"{Cap(m.Groups[1].Value.Replace('-', ' '))} (voor {rows} {(rows == 1 ? "rij" : "rijen")} × {cols} {(cols == 1 ? "kolom" : "kolommen")})", resource);
		}
		// The prefix is matched case-insensitively, and file[6..] drops exactly its six
		// characters, so "kerst-boom" becomes "Kerst: boom" without capitalising the rest.
		if (file.StartsWith("kerst-", StringComparison.OrdinalIgnoreCase))
		{
			return (1, "Kerst: " + file[6..].Replace('-', ' '), resource);
		}
		return (0, Cap(file.Replace('-', ' ')), resource);
	}

	void LoadDemo(DemoItem item)
	{
		// The using disposes the resource stream after SetImageSource has read it. A missing
		// resource does nothing.
		using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(item.Resource);
		if (stream == null)
		{
			return;
		}
		SetImageSource(stream, item.Name);
	}

	void PickImageFile()
	{
		using var dlg = new OpenFileDialog
		{
			Title = Loc.T("Plaatje of animatie kiezen"),
			Filter = Loc.T("Afbeeldingen|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.tif;*.tiff|Alle bestanden|*.*")
		};
		if (dlg.ShowDialog(this) != DialogResult.OK)
		{
			return;
		}
		try
		{
			using var fs = File.OpenRead(dlg.FileName);
			// SetImageSource catches its own decode errors, so this catch covers failures in
			// opening the file or building the name.
			SetImageSource(fs, ShortName(Path.GetFileNameWithoutExtension(dlg.FileName)));
		}
		catch (Exception ex)
		{
			AddLog("Plaatje laden mislukt: " + ex.Message);
		}
	}

	/// <summary>Importeert een video als reeks beelden; die worden daarna behandeld als een gekozen plaatje of animatie.</summary>
	void ImportVideo()
	{
		using var dlg = new VideoImportForm(_settings);
		// Cancelling, or a result with no frames, still hands whatever frames the dialog produced
		// to DisposeAll before leaving the current source untouched.
		if (dlg.ShowDialog(this) != DialogResult.OK || dlg.ResultFrames.Count == 0)
		{
			ImageTools.DisposeAll(dlg.ResultFrames);
			return;
		}
		// The new frames are stored before the old list is disposed, so _srcFrames never refers to
		// a disposed list.
		var old = _srcFrames;
		_srcFrames = dlg.ResultFrames;
		_srcDelays = dlg.ResultDelays;
		_crop = null; // anders zou een uitsnede uit het vorige beeld ongemerkt blijven gelden voor een ander item
		_imgName = ShortName(dlg.ResultName);
		ImageTools.DisposeAll(old);
		UpdateImagePreview();
		_status.Text = $"Video ingelezen: {_srcFrames.Count} beelden.";
	}

	void SetImageSource(Stream stream, string name)
	{
		try
		{
			// If Load throws, none of the fields below change and the previous picture stays
			// active.
			var (frames, delays) = ImageTools.Load(stream);
			// The name changes only with a picture that loads, so a failed file keeps the old name.
			_imgName = name;
			var old = _srcFrames;
			_srcFrames = frames;
			_srcDelays = delays;
			// The crop is cleared for the same reason as in ImportVideo: it belongs to the
			// previous picture.
			_crop = null;
			ImageTools.DisposeAll(old);
			UpdateImagePreview();
		}
		catch (Exception ex)
		{
			AddLog("Plaatje laden mislukt: " + ex.Message);
		}
	}

	/// <summary>Opent de tekeneditor, naar keuze met het huidige beeld of met een leeg canvas.</summary>
	void OpenDrawEditor()
	{
		// The editor canvas is given the current target display size.
		var (w, h) = TargetSize();
		List<Bitmap>? start = null;
		List<int>? delays = null;
		// The question is only asked when a prepared picture exists; otherwise the editor starts
		// empty.
		if (_imgFrames.Count > 0)
		{
			var ans = MessageBox.Show(this, "Beginnen met het huidige beeld?\n\nJa: het huidige beeld bewerken\nNee: een leeg canvas",
				"Tekeneditor", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
			if (ans == DialogResult.Cancel)
			{
				return;
			}
			if (ans == DialogResult.Yes)
			{
				// Passes the prepared display-sized frames, not the originals in _srcFrames, so
				// editing starts at the target size.
				start = _imgFrames;
				delays = _imgDelays;
			}
		}
		using var dlg = new DrawEditorForm(w, h, start, delays);
		if (dlg.ShowDialog(this) != DialogResult.OK || dlg.ResultFrames.Count == 0)
		{
			ImageTools.DisposeAll(dlg.ResultFrames);
			return;
		}
		// The drawing becomes the new source under the fixed name "Tekening". As with other
		// sources, the crop is reset and the old frames are disposed after the swap.
		var old = _srcFrames;
		_srcFrames = dlg.ResultFrames;
		_srcDelays = dlg.ResultDelays;
		_crop = null;
		_imgName = "Tekening";
		ImageTools.DisposeAll(old);
		UpdateImagePreview();
	}

	/// <summary>
	/// Index 1 is Fill and 2 is Stretch; any other value, including -1 for no selection, is Fit.
	/// </summary>
	FitMode SelectedFitMode() => _fitBox.SelectedIndex switch
	{
		1 => FitMode.Fill,
		2 => FitMode.Stretch,
		_ => FitMode.Fit
	};

	/// <summary>Opent de uitsnede-editor: kies welk stuk van beeld en animatie op de afbeeldingsmaat komt.</summary>
	void PickCrop()
	{
		if (_srcFrames.Count == 0)
		{
			_status.Text = "Kies eerst een plaatje of animatie.";
			return;
		}
		var (w, h) = TargetSize();
		// The current crop and fit mode are passed in so the editor can start from the existing
		// choice.
		using var dlg = new CropEditorForm(_srcFrames, _srcDelays, w, h, _smoothImg.Checked, _crop, SelectedFitMode());
		// Cancelling keeps the previous crop.
		if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Result == null)
		{
			return;
		}
		_crop = dlg.Result;
		UpdateImagePreview();
	}

	void UpdateImagePreview()
	{
		// Without source frames the prepared frames and info text are left as they are.
		if (_srcFrames.Count == 0)
		{
			return;
		}
		var (w, h) = TargetSize();
		List<Bitmap> prepared;
		List<int> delays;
		if (_crop == null)
		{
			var mode = SelectedFitMode();
			prepared = _srcFrames.Select(f => ImageTools.Prepare(f, w, h, mode, _smoothImg.Checked)).ToList();
			// The delays are copied into a new list so that _imgDelays does not share a list with
			// _srcDelays.
			delays = [.. _srcDelays];
		}
		else
		{
			// The crop is captured in a local for the lambda below.
			var crop = _crop;
			// SelectFrames returns the source frame indices to keep and their delays. Each kept
			// index is cropped to crop.Rect and scaled to w × h.
			var (map, keep) = ImageTools.SelectFrames(_srcDelays, crop);
			prepared = map.Select(i => ImageTools.PrepareCrop(_srcFrames[i], crop.Rect, w, h, _smoothImg.Checked)).ToList();
			delays = keep;
		}
		var old = _imgFrames;
		_imgFrames = prepared;
		_imgDelays = delays;
		// The preview gets the new lists before the old frames are disposed.
		_imgPreview.SetFrames(_imgFrames, _imgDelays);
		ImageTools.DisposeAll(old);
		// While a crop is active it decides the scaling, so the fit box is disabled and only the
		// crop reset is available.
		_fitBox.Enabled = _crop == null;
		_cropReset.Enabled = _crop != null;
		var kind = prepared.Count == 1 ? "Plaatje" : $"Animatie met {prepared.Count} beelden";
		_imgInfo.Text = _crop == null ? $"{kind}, wordt {w} × {h}" : $"{kind}, eigen uitsnede, wordt {w} × {h}";
	}

	void PickColor(Button button)
	{
		var chosen = ColorPickerForm.Pick(this, button.BackColor);
		if (chosen == null)
		{
			return;
		}
		button.BackColor = chosen.Value;
		// The text colour is derived from the new background colour by Ui.TextOn, and the text
		// preview is redrawn.
		button.ForeColor = Ui.TextOn(chosen.Value);
		UpdateTextPreview();
	}

	void UpdateTextPreview()
	{
		var o = CurrentTextOptions();
		var (w, h) = TargetSize();
		TextResult r;
		try
		{
			// Two-line mode renders both lines from TwoLineSpecs. If rendering throws, the message
			// is shown and the previous text frames stay.
			r = _twoLines.Checked ? TextRenderer.RenderLines(o, TwoLineSpecs(), w, h) : TextRenderer.Render(o, w, h);
		}
		catch (Exception ex)
		{
			_textInfo.Text = "Tekst tekenen mislukt: " + ex.Message;
			return;
		}
		var old = _textFrames;
		_textFrames = r.Frames;
		_textDelays = r.Delays;
		_textPreview.SetFrames(_textFrames, _textDelays);
		ImageTools.DisposeAll(old);
		// More than one frame means scrolling. A single frame wider than the display, such as
		// TextWidth 150 on w 64, gets a warning instead of the still-image note.
		if (_textFrames.Count > 1)
		{
			_textInfo.Text = $"Scrollende animatie met {_textFrames.Count} beelden";
		}
		else if (r.TextWidth > w)
		{
			_textInfo.Text = $"Let op: de tekst is {r.TextWidth} px breed en past niet op {w} px. Zet scrollen aan of verklein het lettertype.";
		}
		else
		{
			_textInfo.Text = "Stilstaand beeld";
		}
	}

	void InitTextExtras()
	{
		// Both alignment lists get the same three options, with index 1 ("Midden") as the default.
		_align1.Items.AddRange(Loc.Many("Links", "Midden", "Rechts"));
		_align2.Items.AddRange(Loc.Many("Links", "Midden", "Rechts"));
		_align1.SelectedIndex = 1;
		_align2.SelectedIndex = 1;
		// Index 1, scrolling to the left, is the default native animation.
		_nativeAnim.Items.AddRange(Loc.Many("Stilstaand", "Naar links scrollen", "Naar rechts scrollen", "Knipperen", "Ademen", "Effect 7"));
		_nativeAnim.SelectedIndex = 1;
	}

	/// <summary>Handelingen die de preview opnieuw moeten tekenen.</summary>
	void WireTextExtras()
	{
		// Two lines and native animation exclude each other: checking one unchecks the other.
		// Unchecking _nativeChk here fires its own handler, which updates the native controls.
		_twoLines.CheckedChanged += (_, _) =>
		{
			var on = _twoLines.Checked;
			_text2Box.Enabled = on;
			_align1.Enabled = on;
			_align2.Enabled = on;
			_scroll2.Enabled = on;
			if (on)
			{
				_nativeChk.Checked = false;
			}
			UpdateTextPreview();
		};
		_text2Box.TextChanged += (_, _) => UpdateTextPreview();
		_align1.SelectedIndexChanged += (_, _) => UpdateTextPreview();
		_align2.SelectedIndexChanged += (_, _) => UpdateTextPreview();
		_scroll2.CheckedChanged += (_, _) => UpdateTextPreview();
		_nativeChk.CheckedChanged += (_, _) =>
		{
			if (_nativeChk.Checked)
			{
				_twoLines.Checked = false;
			}
			UpdateNativeEnabled();
		};
	}

	void UpdateNativeEnabled()
	{
		// The native controls are only usable when the checkbox is both checked and enabled.
		bool on = _nativeChk.Checked && _nativeChk.Enabled;
		_nativeAnim.Enabled = on;
		_nativeSpeed.Enabled = on;
		_nativeRainbow.Enabled = on;
	}
}
