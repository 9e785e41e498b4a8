using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace PixelShow;

/// <summary>
/// Icon art for buttons and menu items. Where Segoe Fluent Icons or Segoe MDL2 Assets is installed the icons are drawn
/// from that glyph font; otherwise <see cref="AddDisplay"/>, <see cref="AddGroup"/> and <see cref="Pencil"/> fall back
/// on shapes drawn with GDI+ primitives, and <see cref="MenuIcon"/> returns null.
/// </summary>
internal static class Icons
{
	/// <summary>
	/// This is the default pixel size, and it also matches the 28-unit design space used by Scaled.
	/// </summary>
	public const int Size = 28;
	/// <summary>
	/// Fonts are looked up once per process; every glyph-based icon branches on this being null.
	/// </summary>
	private static readonly string FontName = FindFont();
	/// <summary>Dark gray-blue used for menu icons.</summary>
	private static readonly Color MenuColor = Color.FromArgb(0x37, 0x3E, 0x4C);

	private static string FindFont()
	{
		try
		{
			using var fonts = new System.Drawing.Text.InstalledFontCollection();
			// Font names are compared without regard to case.
			var families = fonts.Families.Select(f => f.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
			// Ordered: Fluent first.
			foreach (var name in new[] { "Segoe Fluent Icons", "Segoe MDL2 Assets" })
				if (families.Contains(name)) return name;
		}
		catch { /* font enumeration unavailable -> the GDI+ primitive fallback is used instead */ }
		// A null result sends AddDisplay, AddGroup and Pencil to their drawn versions, and makes
		// MenuIcon return null.
		return null;
	}

	// Segoe MDL2/Fluent glyph codepoints (same on both fonts -- they share the same codepoint assignments).
	public const string MonitorGlyph   = "\uE7F4";
	public const string GridGlyph      = "\uE8A9";
	private const string AddGlyph      = "\uE710";
	private const string MinusGlyph    = "\uE738";
	private const string PencilGlyph   = "\uE70F";
	public const string CopyGlyph      = "\uE8C8";
	public const string DeleteGlyph    = "\uE74D";
	/// <summary>
	/// This shares its codepoint with PencilGlyph.
	/// </summary>
	public const string EditGlyph      = "\uE70F";
	/// <summary>
	/// This shares its codepoint with AddGlyph.
	/// </summary>
	public const string AddOnlyGlyph   = "\uE710";
	public const string SettingsGlyph  = "\uE713";
	public const string CloseGlyph     = "\uE711";
	public const string InfoGlyph      = "\uE946";
	/// <summary>Log icon.</summary>
	public const string LogGlyph       = "\uE8BD";
	/// <summary>Power icon.</summary>
	public const string PowerGlyph     = "\uE7E8";
	/// <summary>Help icon.</summary>
	public const string HelpGlyph      = "\uE897";
	/// <summary>Device icon.</summary>
	public const string DeviceGlyph    = "\uE772";

	/// <summary>The glyph-row font, or null when neither Segoe family is installed -- callers check for that and fall back on GDI+ primitives instead.</summary>
	public static Font GlyphFont(float px) => FontName == null ? null : new Font(FontName, px, FontStyle.Regular, GraphicsUnit.Pixel);

	/// <summary>
	/// The caller owns both the bitmap and the Graphics and must dispose g before using the bitmap.
	/// </summary>
	private static Bitmap Canvas(int size, out Graphics g)
	{
		var bmp = new Bitmap(size, size);
		g = Graphics.FromImage(bmp);
		g.SmoothingMode = SmoothingMode.AntiAlias;
		g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
		// The canvas starts fully transparent, so the icon can sit on any button or menu
		// background.
		g.Clear(Color.Transparent);
		return bmp;
	}

	private static void Glyph(Graphics g, string glyph, float px, Color color, RectangleF box)
	{
		// GlyphFont returns null without an icon font, so this may only be reached after FontName
		// has been checked.
		using var font = GlyphFont(px);
		using var brush = new SolidBrush(color);
		// GenericTypographic drops the extra padding GDI+ adds around text, which keeps the glyph
		// truly centred in box.
		using var sf = new StringFormat(StringFormat.GenericTypographic)
		{
			Alignment = StringAlignment.Center,
			LineAlignment = StringAlignment.Center,
		};
		g.DrawString(glyph, font, brush, box, sf);
	}

	/// <summary>Green + badge drawn on top of an already-filled canvas.</summary>
	private static void CornerPlus(Graphics g, int size)
	{
		// The badge radius is 27% of size; at 28 px, r is about 7.6 and the centre is about (19.9,
		// 19.9), in the bottom-right corner.
		var r = size * 0.27f;
		var cx = size - r - 0.5f;
		var cy = size - r - 0.5f;
		// White halo then green badge.
		using (var halo = new SolidBrush(Color.White)) g.FillEllipse(halo, cx - r - 1.2f, cy - r - 1.2f, (r + 1.2f) * 2, (r + 1.2f) * 2);
		using (var ring = new SolidBrush(Color.FromArgb(0x22, 0x96, 0x3C))) g.FillEllipse(ring, cx - r, cy - r, r * 2, r * 2);
		// Stroke width scales with size but never drops below 1.6 px, so the plus stays visible on
		// small icons.
		using (var pen = new Pen(Color.White, Math.Max(1.6f, size * 0.075f))) { pen.StartCap = pen.EndCap = LineCap.Flat;
			var d = r * 0.55f; g.DrawLine(pen, cx - d, cy, cx + d, cy); g.DrawLine(pen, cx, cy - d, cx, cy + d); }
	}

	/// <summary>Add-a-display icon: the monitor glyph (Segoe Fluent/MDL2 E7F4) with a green + badge.</summary>
	public static Bitmap AddDisplay(int size = Size)
	{
		if (FontName == null) return DrawnAddDisplay(size);
		var bmp = Canvas(size, out var g);
		using (g)
		{
			// The glyph box is 90% of the canvas and raised slightly, so there is room for the
			// badge in the bottom-right corner.
			Glyph(g, MonitorGlyph, size * 0.82f, Color.FromArgb(0x3C, 0x46, 0x5F),
				new RectangleF(0, -size * 0.04f, size * 0.9f, size * 0.9f));
			CornerPlus(g, size);
		}
		return bmp;
	}

	/// <summary>Add-a-window-group icon: the grid glyph (Segoe Fluent/MDL2 E8A9) with a green + badge.</summary>
	public static Bitmap AddGroup(int size = Size)
	{
		if (FontName == null) return DrawnAddGroup(size);
		var bmp = Canvas(size, out var g);
		using (g)
		{
			Glyph(g, GridGlyph, size * 0.80f, Color.FromArgb(0x3C, 0x46, 0x5F),
				new RectangleF(0, -size * 0.04f, size * 0.9f, size * 0.9f));
			CornerPlus(g, size);
		}
		return bmp;
	}

	/// <summary>Round filled badge with a white minus, or a plus when <paramref name="plus"/> is set.</summary>
	private static Bitmap CircleSign(int size, Color fill, bool plus)
	{
		var bmp = Canvas(size, out var g);
		using (g)
		{
			// The circle is 78% of size and centred; at 28 px, d is about 21.8 and the offset
			// about 3.1.
			var d = size * 0.78f;
			float x = (size - d) / 2, y = x;
			using (var b = new SolidBrush(fill)) g.FillEllipse(b, x, y, d, d);
			using (var p = new Pen(Color.White, Math.Max(2f, size * 0.10f)) { StartCap = LineCap.Flat, EndCap = LineCap.Flat })
			{
				var r = d * 0.26f; var cx = size / 2f; var cy = size / 2f;
				g.DrawLine(p, cx - r, cy, cx + r, cy);
				if (plus) g.DrawLine(p, cx, cy - r, cx, cy + r);
			}
		}
		return bmp;
	}

	/// <summary>Remove icon (red circle + minus).</summary>
	public static Bitmap Remove(int size = Size) => CircleSign(size, Color.FromArgb(0xD2, 0x37, 0x2D), plus: false);

	/// <summary>Edit icon: the Segoe pencil glyph (E70F) colored dark, GDI+ pencil when the font's missing.</summary>
	public static Bitmap Pencil(int size = Size)
	{
		if (FontName == null) return DrawnPencil(size);
		var bmp = Canvas(size, out var g);
		using (g)
			Glyph(g, PencilGlyph, size * 0.8f, Color.FromArgb(0x3C, 0x46, 0x5F),
				new RectangleF(0, 0, size, size));
		return bmp;
	}

	/// <summary>A menu-item icon drawn from <paramref name="glyph"/>; null when no glyph font is installed.</summary>
	public static Bitmap MenuIcon(string glyph, int px)
	{
		if (FontName == null) return null;
		var bmp = Canvas(px, out var g);
		using (g) Glyph(g, glyph, px * 0.85f, MenuColor, new RectangleF(0, 0, px, px));
		return bmp;
	}

	/// <summary>Flat check box image: a blue filled box with a white tick when on, a white box with a gray border when off.</summary>
	public static Bitmap CheckBox(bool on, int px)
	{
		var bmp = Canvas(px, out var g);
		using (g)
		{
			// Antialiasing is turned off so the box edges land on whole pixels.
			g.SmoothingMode = SmoothingMode.None;
			// At 16 px, b = 12 and off = 2; the box is drawn b - 1 wide because DrawRectangle
			// paints one pixel past its width.
			var b = (int)Math.Round(px * 0.72f);
			var off = (px - b) / 2;
			var box = new Rectangle(off, off, b - 1, b - 1);
			using (var fill = new SolidBrush(on ? Color.FromArgb(0x00, 0x67, 0xC0) : Color.White))
				g.FillRectangle(fill, box);
			using (var border = new Pen(on ? Color.FromArgb(0x00, 0x67, 0xC0) : Color.FromArgb(0x6E, 0x73, 0x7D)))
				g.DrawRectangle(border, box);
			if (on)
			{
				// Crisp box edges above, a smooth tick here: two strokes joined in the middle.
				g.SmoothingMode = SmoothingMode.AntiAlias;
				using var tick = new Pen(Color.White, Math.Max(1.6f, px * 0.11f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
				g.DrawLines(tick, [
					new PointF(off + b * 0.22f, off + b * 0.52f),
					new PointF(off + b * 0.43f, off + b * 0.72f),
					new PointF(off + b * 0.80f, off + b * 0.28f),
				]);
			}
		}
		return bmp;
	}

	/// <summary>Scales drawing in a 28-unit design space to <paramref name="size"/> pixels.</summary>
	private static void Scaled(Graphics g, int size) => g.ScaleTransform(size / 28f, size / 28f);

	/// <summary>Green circle with a white + centered on (<paramref name="cx"/>, <paramref name="cy"/>).</summary>
	private static void Plus(Graphics g, float cx, float cy, float r)
	{
		using var fill = new SolidBrush(Color.FromArgb(0x2E, 0xA0, 0x43));
		g.FillEllipse(fill, cx - r, cy - r, r * 2, r * 2);
		using var pen = new Pen(Color.White, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
		g.DrawLine(pen, cx - r * 0.5f, cy, cx + r * 0.5f, cy);
		g.DrawLine(pen, cx, cy - r * 0.5f, cx, cy + r * 0.5f);
	}

	/// <summary>Dark-framed light-blue screen rectangle.</summary>
	private static void ScreenShape(Graphics g, float x, float y, float w, float h)
	{
		using var frame = new SolidBrush(Color.FromArgb(0x46, 0x46, 0x50));
		using var screen = new SolidBrush(Color.FromArgb(0x28, 0xC8, 0xFF));
		g.FillRectangle(frame, x, y, w, h);
		// This leaves a 1.5-unit frame showing on every side.
		g.FillRectangle(screen, x + 1.5f, y + 1.5f, w - 3f, h - 3f);
	}

	/// <summary>GDI+ fallback for <see cref="AddDisplay"/>: a monitor on a stand with a green + badge.</summary>
	private static Bitmap DrawnAddDisplay(int size)
	{
		var bmp = Canvas(size, out var g);
		using (g)
		{
			Scaled(g, size);
			ScreenShape(g, 2f, 6f, 20f, 11f);
			using var stand = new Pen(Color.FromArgb(0x46, 0x46, 0x50), 2f);
			g.DrawLine(stand, 12, 17, 12, 21);
			g.DrawLine(stand, 7, 21, 17, 21);
			// The badge is drawn last so it covers the corner of the screen.
			Plus(g, 21f, 20f, 6f);
		}
		return bmp;
	}

	/// <summary>GDI+ fallback for <see cref="AddGroup"/>: a 2x2 grid of screens with a green + badge.</summary>
	private static Bitmap DrawnAddGroup(int size)
	{
		var bmp = Canvas(size, out var g);
		using (g)
		{
			Scaled(g, size);
			ScreenShape(g, 2f, 3f, 10f, 6f);
			ScreenShape(g, 13f, 3f, 10f, 6f);
			ScreenShape(g, 2f, 11f, 10f, 6f);
			ScreenShape(g, 13f, 11f, 10f, 6f);
			Plus(g, 21f, 20f, 6f);
		}
		return bmp;
	}

	/// <summary>GDI+ remove icon: red circle with a white minus.</summary>
	private static Bitmap DrawnRemove(int size)
	{
		var bmp = Canvas(size, out var g);
		using (g)
		{
			Scaled(g, size);
			using var fill = new SolidBrush(Color.FromArgb(0xCD, 0x3C, 0x32));
			g.FillEllipse(fill, 4, 4, 20, 20);
			using var pen = new Pen(Color.White, 3f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
			g.DrawLine(pen, 9, 14, 19, 14);
		}
		return bmp;
	}

	/// <summary>GDI+ fallback for <see cref="Pencil"/>: a tilted yellow pencil with an eraser and a wooden tip.</summary>
	private static Bitmap DrawnPencil(int size)
	{
		var bmp = Canvas(size, out var g);
		using (g)
		{
			Scaled(g, size);
			// Drawing is centred and then rotated 45 degrees, so the pencil's local coordinates
			// run along its axis around the canvas centre.
			g.TranslateTransform(14f, 14f);
			g.RotateTransform(45f);
			using var body = new SolidBrush(Color.FromArgb(0xF5, 0xBE, 0x28));
			using var wood = new SolidBrush(Color.FromArgb(0xEB, 0xCD, 0xA0));
			using var eraser = new SolidBrush(Color.FromArgb(0xE6, 0x6E, 0x82));
			g.FillRectangle(body, -3, -9, 6, 14);
			g.FillRectangle(eraser, -3, -12, 6, 3);
			g.FillPolygon(wood, [
				new PointF(-3f, 5f),
				new PointF(3f, 5f),
				new PointF(0f, 11f),
			]);
		}
		return bmp;
	}
}
