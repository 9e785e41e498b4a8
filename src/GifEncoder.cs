using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace PixelShow;

/// <summary>
/// Animated GIF encoder. All frames share one global colour table: the distinct colours found across all frames when
/// there are at most 256 of them, otherwise a fixed 3-3-2 RGB palette that every pixel is truncated into.
/// </summary>
internal static class GifEncoder
{
	/// <summary>
	/// Encodes <paramref name="frames"/> (all the same size) as an animated GIF. <paramref name="delaysMs"/> supplies
	/// one frame delay per frame in milliseconds (100 ms when missing) -- GIF stores these in 10 ms units, and anything
	/// that rounds below one unit is raised to one.
	/// </summary>
	public static byte[] Encode(IReadOnlyList<Bitmap> frames, IReadOnlyList<int> delaysMs)
	{
		// Every later frame is assumed to be this size; only the first frame's width and height go
		// into the header and each image descriptor.
		if (frames.Count == 0) throw new ArgumentException("Geen beelden.");
		var w = frames[0].Width; var h = frames[0].Height;
		var rgb = frames.Select(GetRgb).ToList();

		// Distinct colours over all frames, numbered in order of first appearance; counting stops once there are more
		// than 256 of them.
		var distinct = new Dictionary<int, int>();
		var exceeded = false;
		foreach (var arr in rgb)
		{
			foreach (var c in arr)
				if (!distinct.ContainsKey(c))
				{
					// Stopping at 257 colours keeps the scan cheap; the partial dictionary is then
					// ignored and every pixel is truncated instead.
					if (distinct.Count >= 256) { exceeded = true; break; } // fall back to the fixed palette below
					distinct[c] = distinct.Count;
				}
			if (exceeded) break;
		}

		// The palette the GIF carries: the distinct colours when they fit, otherwise a fixed 3-3-2 RGB palette
		// (3 bits red, 3 bits green, 2 bits blue).
		var gifPal = new List<int>();
		if (!exceeded)
			gifPal.AddRange(distinct.OrderBy(kv => kv.Value).Select(kv => kv.Key));
		else
			for (var n = 0; n < 256; n++)
			{
				// Index n packs red in its top 3 bits, green in the middle 3 and blue in the low
				// 2, so n = 0xFF gives white (255, 255, 255) and n = 0x24 gives (36, 36, 0).
				var r = ((n >> 5) & 7) * 255 / 7;
				var g = ((n >> 2) & 7) * 255 / 7;
				var b = (n & 3) * 255 / 3;
				gifPal.Add((r << 16) | (g << 8) | b);
			}

		// The LZW minimum code size is at least 2; the palette is padded up to the power of two that matches it.
		var lzwMin = 2;
		while (1 << lzwMin < gifPal.Count) lzwMin++;
		while (gifPal.Count < (1 << lzwMin)) gifPal.Add(0);

		using var ms = new MemoryStream();
		foreach (var b in "GIF89a"u8) ms.WriteByte(b);
		void LeWord(int v) { ms.WriteByte((byte)(v & 255)); ms.WriteByte((byte)((v >> 8) & 255)); }
		LeWord(w); LeWord(h);

		// The low 3 bits hold log2(table size) - 1, so with lzwMin 8 this writes 0xF7 for a
		// 256-entry table.
		ms.WriteByte((byte)(0xF0 | (lzwMin - 1))); // GCT present, 8-bit colour resolution, sized for lzwMin
		// Background colour index 0 and pixel aspect ratio 0 (no aspect information).
		ms.WriteByte(0); ms.WriteByte(0);

		foreach (var c in gifPal) { ms.WriteByte((byte)((c >> 16) & 255)); ms.WriteByte((byte)((c >> 8) & 255)); ms.WriteByte((byte)(c & 255)); }

		if (frames.Count > 1)
		{ // NETSCAPE2.0 app extension: loop forever.
			ms.WriteByte(0x21); ms.WriteByte(0xFF); ms.WriteByte(11);
			foreach (var b in "NETSCAPE2.0"u8) ms.WriteByte(b);
			// Sub-block of length 3: id 1, then a loop count of 0, which means repeat forever. A
			// single frame has no loop block.
			ms.WriteByte(3); ms.WriteByte(1); ms.WriteByte(0); ms.WriteByte(0); ms.WriteByte(0);
		}

		for (var i = 0; i < frames.Count; i++)
		{
			// Example: 134 ms becomes 13 units and 3 ms becomes 1, because a zero delay would play
			// at whatever speed the viewer picks.
			var delay = Math.Max(1, (int)Math.Round((i < delaysMs.Count ? delaysMs[i] : 100) / 10.0));
			// Graphic control extension: disposal 2 (restore to background), no transparency, then the delay.
			ms.WriteByte(0x21); ms.WriteByte(0xF9); ms.WriteByte(4); ms.WriteByte(0x08);
			LeWord(delay); ms.WriteByte(0); ms.WriteByte(0);
			// Image descriptor: the full canvas, no local colour table.
			ms.WriteByte(0x2C); LeWord(0); LeWord(0); LeWord(w); LeWord(h); ms.WriteByte(0);

			// Per-pixel palette index: the exact entry when all colours fit, otherwise the 3-3-2 truncation.
			var indices = new byte[w * h];
			for (var p = 0; p < indices.Length; p++)
			{
				var px = rgb[i][p];
				// Same bit layout as the fallback palette: the top 3 bits of red, then the top 3
				// of green, then the top 2 of blue.
				indices[p] = exceeded
					? (byte)((px >> 16 & 0xE0) | (px >> 8 & 0xE0) >> 3 | (px & 0xFF) >> 6)
					: (byte)distinct[px];
			}
			// The decoder must get the same minimum code size the LZW stream was built with.
			ms.WriteByte((byte)lzwMin);
			WriteSubBlocks(ms, Lzw(indices, lzwMin));
		}
		ms.WriteByte(0x3B); // trailer
		return ms.ToArray();
	}

	/// <summary>Locks the bitmap and returns its pixels as 24-bit RGB ints.</summary>
	private static int[] GetRgb(Bitmap bmp)
	{
		var w = bmp.Width; var h = bmp.Height;
		// Asking for 24bpp makes GDI+ convert any source format, so each pixel is always 3 bytes
		// in B, G, R order.
		var bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
		try
		{
			var stride = bd.Stride;
			// Stride can include row padding, so whole rows are copied and each row offset below
			// steps by the stride rather than by w * 3.
			var buf = new byte[Math.Abs(stride) * h];
			Marshal.Copy(bd.Scan0, buf, 0, buf.Length);
			var rgb = new int[w * h];
			for (var y = 0; y < h; y++)
			{
				var row = y * Math.Abs(stride);
				for (var x = 0; x < w; x++)
				{
					var p = row + x * 3;
					rgb[y * w + x] = (buf[p + 2] << 16) | (buf[p + 1] << 8) | buf[p];
				}
			}
			return rgb;
		}
		finally { bmp.UnlockBits(bd); }
	}

	/// <summary>
	/// GIF variable-width LZW over indexed pixels. Once the 12-bit code space is full a clear code is written and the
	/// dictionary starts over.
	/// </summary>
	private static byte[] Lzw(byte[] indices, int minCodeSize)
	{
		var output = new List<byte>(indices.Length / 2 + 16);
		// Pack variable-width codes into bytes, least significant bit first.
		var cur = 0; var nbits = 0;
		// Bits collect in cur, low bits first, and each full byte is flushed right away, so cur
		// never holds more than 7 bits plus one code of at most 12.
		void Emit(int value, int width)
		{
			cur |= value << nbits; nbits += width;
			while (nbits >= 8) { output.Add((byte)(cur & 255)); cur >>= 8; nbits -= 8; }
		}

		var clear = 1 << minCodeSize;
		var end = clear + 1;
		var codeSize = minCodeSize + 1;
		var next = end + 1;
		var dict = new Dictionary<int, int>();
		// A clear code comes first so the decoder starts from a fresh table.
		Emit(clear, codeSize);

		// Needs at least one pixel; an empty bitmap would fail here.
		int prefix = indices[0];
		for (var i = 1; i < indices.Length; i++)
		{
			var b = indices[i];
			// A key is a prefix code (below 4096) shifted past one 8-bit pixel index, so every
			// string-plus-byte pair gets a unique int.
			var key = (prefix << 8) | b;
			if (dict.TryGetValue(key, out var hit)) { prefix = hit; continue; }
			Emit(prefix, codeSize);
			if (next < 4096)
			{
				dict[key] = next++;
				// Widening happens once next passes the current width's range, matching the point
				// at which a GIF decoder widens, one code later.
				if (next > (1 << codeSize) && codeSize < 12) codeSize++;
			}
			else
			{ // Table full: write a clear code and start a fresh dictionary.
				// The clear code goes out at the old width, since the decoder is still reading at
				// that width.
				Emit(clear, codeSize); dict.Clear(); next = end + 1; codeSize = minCodeSize + 1;
			}
			prefix = b;
		}
		Emit(prefix, codeSize);
		Emit(end, codeSize);
		// Any leftover bits are flushed, with the unused high bits left as zero.
		if (nbits > 0) output.Add((byte)(cur & 255));

		return output.ToArray();
	}

	private static void WriteSubBlocks(Stream s, byte[] data)
	{
		// GIF data sub-blocks carry at most 255 bytes after their length byte.
		for (var i = 0; i < data.Length; i += 255)
		{
			var n = Math.Min(255, data.Length - i);
			s.WriteByte((byte)n);
			s.Write(data, i, n);
		}
		s.WriteByte(0); // block terminator
	}
}
