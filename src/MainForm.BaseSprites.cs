/*
 * Builds the player's default skin in memory by drawing each sprite sheet of a new WszSprites
 * object with GDI+ and returning it. BuildBaseSprites creates each bitmap through NewSheet, paints
 * shapes through a Graphics object, then adds labels with BakeText and single-pixel lamps with
 * SetPixel once that Graphics block has closed. The Bs colour members are shared by every sheet,
 * so changing one recolours the whole skin. MakeFrameSheet supplies the playlist frame sheet, and
 * the method ends by building the visualizer palette and the brushes derived from it.
 */
using System.Drawing.Drawing2D;

namespace WinampEverything;

// =======================================================================
// Main window — built-in base skin, drawn in code
// =======================================================================
public partial class MainForm : Form
{
	// Paints every sheet the skin loader expects in the steel/gold palette,
	// so the player has a complete skin without any files on disk.
	private WszSprites BuildBaseSprites()
	{
		// NumbersEx is set alongside a digit sheet that holds twelve cells rather than ten; see
		// the digit loop below.
		WszSprites s = new WszSprites { Name = "Winamp Everything base", NumbersEx = true };

		// ---------------- main window ----------------
		s.Main = NewSheet(275, 116, BsPanel);
		// Each sheet gets its own short-lived Graphics that is disposed before BakeText or
		// SetPixel touch the same bitmap, so baked text and lamps land on top of the painted
		// shapes.
		using (Graphics g = Graphics.FromImage(s.Main))
		{
			g.SmoothingMode = SmoothingMode.None;
			Bevel(g, new Rectangle(0, 14, 275, 102), true);
			Lcd(g, new Rectangle(9, 21, 10, 45));
			Lcd(g, new Rectangle(19, 23, 86, 20));
			Lcd(g, new Rectangle(23, 42, 78, 18));
			Lcd(g, new Rectangle(110, 24, 158, 11));
			Lcd(g, new Rectangle(109, 41, 20, 9));
			Lcd(g, new Rectangle(154, 41, 15, 9));
			Lcd(g, new Rectangle(15, 71, 250, 12));
			using (SolidBrush led = new SolidBrush(BsLed))
			{
				g.FillRectangle(led, 72, 30, 2, 2);
				g.FillRectangle(led, 72, 35, 2, 2);
			}
		}
		BakeText(s.Main, "KBPS", 131, 43, BsLabel);
		BakeText(s.Main, "KHZ", 171, 43, BsLabel);
		BakeText(s.Main, "VOL", 108, 50, BsLabel);
		BakeText(s.Main, "THRD", 178, 50, BsLabel);

		// ---------------- title bars ----------------
		s.TitleBar = NewSheet(344, 87, BsPanel);
		using (Graphics g = Graphics.FromImage(s.TitleBar))
		{
			g.SmoothingMode = SmoothingMode.None;
			// Text width is taken as five pixels per character of Brand and centred in the
			// 275-pixel bar that starts at x 27; for a 20-character Brand, textW is 100 and textX
			// is 27 + 175 / 2 = 114.
			int textW = Brand.Length * 5;
			int textX = 27 + (275 - textW) / 2;
			// Four bar states are stacked vertically; those at y 0 and 29 keep full gold, while
			// those at 15 and 42 are darkened by a black overlay at alpha 90.
			foreach (int y in new[] { 0, 15, 29, 42 })
			{
				bool active = y == 0 || y == 29;
				Rectangle bar = new Rectangle(27, y, 275, 14);
				GoldFill(g, bar);
				if (!active)
				{
					using (SolidBrush dim = new SolidBrush(Color.FromArgb(90, 0, 0, 0)))
						g.FillRectangle(dim, bar);
				}
				// The ridges stop five pixels short of the text on each side; with textX 114, the
				// left run covers x 37 to 108 and the right run starts at 114 + 100 + 5 = 219 and
				// ends at x 271.
				Ridges(g, new Rectangle(37, y + 2, textX - 42, 10));
				Ridges(g, new Rectangle(textX + textW + 5, y + 2, 272 - (textX + textW + 5), 10));
				using (Pen black = new Pen(Color.Black))
					g.DrawLine(black, 27, y + 13, 301, y + 13);
			}
			// Three 9-pixel buttons sit side by side, released at y 0 and pressed at y 9; a fourth
			// released and pressed pair follows at y 18.
			for (int i = 0; i < 3; i++)
			{
				SilverButton(g, new Rectangle(i * 9, 0, 9, 9), false);
				SilverButton(g, new Rectangle(i * 9, 9, 9, 9), true);
			}
			SilverButton(g, new Rectangle(0, 18, 9, 9), false);
			SilverButton(g, new Rectangle(9, 18, 9, 9), true);
			using (SolidBrush ink = new SolidBrush(BsInk))
			{
				// The menu, minimize and close glyphs are drawn twice, once for the released row
				// at y 0 and once for the pressed row at y 9.
				foreach (int y in new[] { 0, 9 })
				{
					// menu
					g.FillRectangle(ink, 2, y + 3, 5, 1);
					g.FillRectangle(ink, 2, y + 5, 5, 1);
					// minimize
					g.FillRectangle(ink, 11, y + 6, 5, 1);
					// close
					g.FillRectangle(ink, 20, y + 2, 1, 1);
					g.FillRectangle(ink, 24, y + 2, 1, 1);
					g.FillRectangle(ink, 21, y + 3, 1, 1);
					g.FillRectangle(ink, 23, y + 3, 1, 1);
					g.FillRectangle(ink, 22, y + 4, 1, 1);
					g.FillRectangle(ink, 21, y + 5, 1, 1);
					g.FillRectangle(ink, 23, y + 5, 1, 1);
					g.FillRectangle(ink, 20, y + 6, 1, 1);
					g.FillRectangle(ink, 24, y + 6, 1, 1);
				}
				// shade arrows
				g.FillRectangle(ink, 2, 22, 5, 1);
				g.FillRectangle(ink, 3, 21, 3, 1);
				g.FillRectangle(ink, 4, 20, 1, 1);
				g.FillRectangle(ink, 11, 22, 5, 1);
				g.FillRectangle(ink, 12, 21, 3, 1);
				g.FillRectangle(ink, 13, 20, 1, 1);
			}
		}
		// Uses the same centring formula as textX above, so the baked title sits in the gap left
		// between the two ridge runs.
		foreach (int y in new[] { 0, 15, 29, 42 })
			BakeText(s.TitleBar, Brand, 27 + (275 - Brand.Length * 5) / 2, y + 4, BsInk);
		// A second pass adds a fifth bar at y 57 with no title, so its ridges run the full width
		// from x 37 to 291.
		using (Graphics g = Graphics.FromImage(s.TitleBar))
		{
			Rectangle shadeBar = new Rectangle(27, 57, 275, 14);
			GoldFill(g, shadeBar);
			Ridges(g, new Rectangle(37, 59, 255, 10));
			using (Pen black = new Pen(Color.Black))
				g.DrawLine(black, 27, 70, 301, 70);
		}

		// ---------------- transport buttons ----------------
		s.CButtons = NewSheet(136, 36, BsPanel);
		using (Graphics g = Graphics.FromImage(s.CButtons))
		using (SolidBrush black = new SolidBrush(Color.Black))
		{
			g.SmoothingMode = SmoothingMode.None;
			// Row 0 holds released buttons and row 1 pressed ones; in the pressed row every icon
			// is shifted one pixel right and down through o.
			for (int row = 0; row < 2; row++)
			{
				int y = row * 18;
				bool pressed = row == 1;
				// Five transport buttons 23 pixels wide, the last only 22, cover x 0 to 113; the
				// eject button is then drawn at x 114 with a height of 16.
				int[] xs = { 0, 23, 46, 69, 92 };
				for (int i = 0; i < 5; i++)
					SilverButton(g, new Rectangle(xs[i], y, i == 4 ? 22 : 23, 18), pressed);
				int o = pressed ? 1 : 0;
				// previous
				g.FillRectangle(black, 6 + o, y + 5 + o, 2, 8);
				g.FillPolygon(black, new[] { new Point(16 + o, y + 5 + o), new Point(16 + o, y + 13 + o), new Point(9 + o, y + 9 + o) });
				// play
				g.FillPolygon(black, new[] { new Point(31 + o, y + 4 + o), new Point(31 + o, y + 14 + o), new Point(39 + o, y + 9 + o) });
				// pause
				g.FillRectangle(black, 53 + o, y + 5 + o, 3, 8);
				g.FillRectangle(black, 58 + o, y + 5 + o, 3, 8);
				// stop
				g.FillRectangle(black, 77 + o, y + 5 + o, 8, 8);
				// next
				g.FillPolygon(black, new[] { new Point(97 + o, y + 5 + o), new Point(97 + o, y + 13 + o), new Point(104 + o, y + 9 + o) });
				g.FillRectangle(black, 106 + o, y + 5 + o, 2, 8);
				// eject
				SilverButton(g, new Rectangle(114, y, 22, 16), pressed);
				g.FillPolygon(black, new[] { new Point(121 + o, y + 9 + o), new Point(129 + o, y + 9 + o), new Point(125 + o, y + 4 + o) });
				g.FillRectangle(black, 121 + o, y + 11 + o, 9, 2);
			}
		}

		// ---------------- seven-segment digits ----------------
		s.Numbers = NewSheet(108, 13, BsLcd);
		// Each entry lists indices into segments below for digits 0 to 9, then an empty cell and a
		// cell lighting only segment 6; for example, digit 1 lights segments 1 and 2.
		int[][] digitSegments =
		{
			new[] { 0, 1, 2, 3, 4, 5 },
			new[] { 1, 2 },
			new[] { 0, 1, 6, 4, 3 },
			new[] { 0, 1, 6, 2, 3 },
			new[] { 5, 6, 1, 2 },
			new[] { 0, 5, 6, 2, 3 },
			new[] { 0, 5, 6, 4, 3, 2 },
			new[] { 0, 1, 2 },
			new[] { 0, 1, 2, 3, 4, 5, 6 },
			new[] { 0, 1, 2, 3, 5, 6 },
			new int[0],
			new[] { 6 }
		};
		// Segment order is top, upper right, lower right, bottom, lower left, upper left, middle,
		// all within a 9-pixel-wide, 13-pixel-tall cell.
		Rectangle[] segments =
		{
			new Rectangle(1, 0, 7, 2),
			new Rectangle(7, 1, 2, 6),
			new Rectangle(7, 6, 2, 6),
			new Rectangle(1, 11, 7, 2),
			new Rectangle(0, 6, 2, 6),
			new Rectangle(0, 1, 2, 6),
			new Rectangle(1, 6, 7, 1)
		};
		using (Graphics g = Graphics.FromImage(s.Numbers))
		using (SolidBrush dim = new SolidBrush(BsLedDim))
		using (SolidBrush lit = new SolidBrush(BsLed))
		{
			// Cell d starts at x = d * 9, so the twelve cells fill the 108-pixel sheet; digits 0
			// to 9 get all seven segments in the dim colour first, while cells 10 and 11 get no
			// dim backdrop.
			for (int d = 0; d < 12; d++)
			{
				int x = d * 9;
				if (d < 10)
				{
					foreach (Rectangle seg in segments)
						g.FillRectangle(dim, seg.X + x, seg.Y, seg.Width, seg.Height);
				}
				foreach (int idx in digitSegments[d])
					g.FillRectangle(lit, segments[idx].X + x, segments[idx].Y, segments[idx].Width, segments[idx].Height);
			}
		}

		// ---------------- LCD font ----------------
		s.Text = NewSheet(155, 18, BsLcd);
		// Each row string is placed character by character in a 5 by 6 pixel grid, at most 31
		// characters per row, matching the 155 by 18 sheet; spaces are skipped and keep the LCD
		// background.
		string[] rows = { TextRow0, TextRow1, TextRow2 };
		for (int r = 0; r < 3; r++)
		{
			for (int c = 0; c < Math.Min(31, rows[r].Length); c++)
			{
				if (rows[r][c] != ' ')
					PutGlyph(s.Text, c * 5, r * 6, rows[r][c], BsText);
			}
		}

		// ---------------- seek bar ----------------
		s.PosBar = NewSheet(307, 10, BsPanel);
		using (Graphics g = Graphics.FromImage(s.PosBar))
		{
			g.SmoothingMode = SmoothingMode.None;
			// The trough is 248 pixels wide, followed by two 29-pixel thumbs at x 248 and 278 that
			// differ in the flag passed to Bevel; each gets two vertical grip lines.
			Lcd(g, new Rectangle(0, 0, 248, 10));
			GoldFill(g, new Rectangle(248, 0, 29, 10));
			Bevel(g, new Rectangle(248, 0, 29, 10), true);
			GoldFill(g, new Rectangle(278, 0, 29, 10));
			Bevel(g, new Rectangle(278, 0, 29, 10), false);
			using (Pen ink = new Pen(BsInk))
			{
				g.DrawLine(ink, 260, 2, 260, 7);
				g.DrawLine(ink, 264, 2, 264, 7);
				g.DrawLine(ink, 290, 2, 290, 7);
				g.DrawLine(ink, 294, 2, 294, 7);
			}
		}

		s.Volume = SliderSheet(68);
		s.Balance = SliderSheet(38);

		// ---------------- VID / TOP lamps ----------------
		s.MonoSter = NewSheet(56, 24, BsPanel);
		// Two 12-pixel rows share the same two LCD cells; the labels below go in BsLed on row 0
		// and BsLampOff on row 1.
		using (Graphics g = Graphics.FromImage(s.MonoSter))
		{
			for (int i = 0; i < 2; i++)
			{
				Lcd(g, new Rectangle(0, i * 12, 29, 12));
				Lcd(g, new Rectangle(29, i * 12, 27, 12));
			}
		}
		BakeText(s.MonoSter, "VID", 7, 3, BsLed);
		BakeText(s.MonoSter, "VID", 7, 15, BsLampOff);
		BakeText(s.MonoSter, "TOP", 35, 3, BsLed);
		BakeText(s.MonoSter, "TOP", 35, 15, BsLampOff);

		// ---------------- play state indicators ----------------
		s.PlayPaus = NewSheet(42, 9, BsLcd);
		// All shapes on this 42 by 9 strip are filled in the single BsLed colour on the LCD
		// background.
		using (Graphics g = Graphics.FromImage(s.PlayPaus))
		using (SolidBrush led = new SolidBrush(BsLed))
		{
			g.FillPolygon(led, new[] { new Point(1, 0), new Point(8, 4), new Point(1, 8) });
			g.FillRectangle(led, 10, 1, 3, 7);
			g.FillRectangle(led, 14, 1, 3, 7);
			g.FillRectangle(led, 19, 1, 7, 7);
			g.FillRectangle(led, 28, 3, 1, 3);
			g.FillRectangle(led, 37, 3, 1, 3);
		}

		// ---------------- toggle buttons ----------------
		s.ShufRep = NewSheet(92, 85, BsPanel);
		using (Graphics g = Graphics.FromImage(s.ShufRep))
		{
			g.SmoothingMode = SmoothingMode.None;
			// Four 15-pixel rows alternate released and pressed, and the lamp loop below lights
			// rows 2 and 3, giving four combinations: row 0 released and dim, row 1 pressed and
			// dim, row 2 released and lit, row 3 pressed and lit.
			for (int i = 0; i < 4; i++)
			{
				int y = i * 15;
				bool pressed = i == 1 || i == 3;
				SilverButton(g, new Rectangle(0, y, 28, 15), pressed);
				SilverButton(g, new Rectangle(28, y, 46, 15), pressed);
			}
			// The rows at y 61 and 73 each hold four 23-pixel buttons: released at x 0 and 23,
			// pressed at x 46 and 69.
			foreach (int y in new[] { 61, 73 })
			{
				SilverButton(g, new Rectangle(0, y, 23, 12), false);
				SilverButton(g, new Rectangle(46, y, 23, 12), true);
				SilverButton(g, new Rectangle(23, y, 23, 12), false);
				SilverButton(g, new Rectangle(69, y, 23, 12), true);
			}
		}
		for (int i = 0; i < 4; i++)
		{
			int y = i * 15;
			// The lamp colour comes from the row index alone, independent of the pressed state
			// chosen in the drawing loop above.
			Color lamp = i >= 2 ? BsLed : BsLedDim;
			BakeText(s.ShufRep, "SPNSR", 2, y + 5, BsInk);
			BakeText(s.ShufRep, "SUBS", 36, y + 5, BsInk);
			for (int dx = 0; dx < 2; dx++)
			{
				for (int dy = 0; dy < 2; dy++)
				{
					// Draws a 2 by 2 lamp at x 1 and another at x 30 on each row.
					s.ShufRep.SetPixel(1 + dx, y + 2 + dy, lamp);
					s.ShufRep.SetPixel(30 + dx, y + 2 + dy, lamp);
				}
			}
		}
		foreach (int y in new[] { 61, 73 })
		{
			// Only the y 73 row gets lit lamps, so the two rows differ in lamp colour while the
			// columns differ in pressed state.
			bool on = y == 73;
			foreach (int x in new[] { 0, 46 })
			{
				BakeText(s.ShufRep, "EQ", x + 7, y + 3, BsInk);
				for (int dy = 0; dy < 2; dy++)
				{
					for (int dx = 0; dx < 2; dx++)
						s.ShufRep.SetPixel(x + 2 + dx, y + 2 + dy, on ? BsLed : BsLedDim);
				}
			}
			foreach (int x in new[] { 23, 69 })
			{
				BakeText(s.ShufRep, "PL", x + 7, y + 3, BsInk);
				for (int dy = 0; dy < 2; dy++)
				{
					for (int dx = 0; dx < 2; dx++)
						s.ShufRep.SetPixel(x + 2 + dx, y + 2 + dy, on ? BsLed : BsLedDim);
				}
			}
		}

		// ---------------- equalizer ----------------
		s.EqMain = NewSheet(275, 315, BsPanel);
		using (Graphics g = Graphics.FromImage(s.EqMain))
		{
			g.SmoothingMode = SmoothingMode.None;
			Bevel(g, new Rectangle(0, 14, 275, 102), true);
			GoldFill(g, new Rectangle(0, 0, 275, 14));
			using (Pen black = new Pen(Color.Black))
				g.DrawLine(black, 0, 13, 274, 13);
			Lcd(g, new Rectangle(85, 16, 115, 21));
			// Band 0 sits apart at x 20 and bands 1 to 10 follow 18 pixels apart from x 77, so
			// band 10 lands at x 239.
			for (int band = 0; band < 11; band++)
				Lcd(g, new Rectangle((band == 0 ? 21 : 78 + (band - 1) * 18) - 1, 37, 16, 65));
			Lcd(g, new Rectangle(76, 103, 183, 10));
			Lcd(g, new Rectangle(13, 103, 30, 10));
			// Two equalizer title bars: y 134 at full gold and y 149 darkened by the same alpha-90
			// overlay as the main title bars.
			foreach (int y in new[] { 134, 149 })
			{
				Rectangle bar = new Rectangle(0, y, 275, 14);
				GoldFill(g, bar);
				if (y == 149)
				{
					using (SolidBrush dim = new SolidBrush(Color.FromArgb(90, 0, 0, 0)))
						g.FillRectangle(dim, bar);
				}
				Ridges(g, new Rectangle(10, y + 2, 95, 10));
				Ridges(g, new Rectangle(170, y + 2, 86, 10));
				using (Pen black = new Pen(Color.Black))
					g.DrawLine(black, 0, y + 13, 274, y + 13);
			}
			SilverButton(g, new Rectangle(0, 116, 9, 9), false);
			SilverButton(g, new Rectangle(0, 125, 9, 9), true);
			// Columns at x 128 and above are pressed, and the lamp loops further down light x 69,
			// 95, 187 and 213, so the four button groups cover released or pressed with a dim or
			// lit lamp.
			foreach (int x in new[] { 10, 69, 128, 187 })
				SilverButton(g, new Rectangle(x, 119, 26, 12), x >= 128);
			foreach (int x in new[] { 36, 95, 154, 213 })
				SilverButton(g, new Rectangle(x, 119, 32, 12), x >= 154);
			// Twenty-eight bar cells are laid out 14 per row, 15 pixels apart, with rows at y 164
			// and 229.
			for (int i = 0; i < 28; i++)
			{
				int x = 13 + i % 14 * 15;
				int y = 164 + i / 14 * 65;
				Lcd(g, new Rectangle(x, y, 14, 63));
				// Fill height grows with i from 2 to 61 pixels; for example, i = 14 gives 2 + 826
				// / 27 = 32, and cell 0 is left unfilled by the i > 0 test.
				int fill = 2 + 59 * i / 27;
				using (LinearGradientBrush grad = new LinearGradientBrush(new Rectangle(x + 2, y + 63 - 2 - fill, 10, Math.Max(1, fill)), Color.FromArgb(200, 170, 40), Color.FromArgb(40, 110, 20), 90f))
				{
					if (i > 0)
						g.FillRectangle(grad, x + 2, y + 63 - 2 - fill, 10, fill);
				}
				using (Pen mid = new Pen(Color.FromArgb(90, 90, 110)))
					g.DrawLine(mid, x + 1, y + 31, x + 12, y + 31);
			}
			SilverButton(g, new Rectangle(0, 164, 11, 11), false);
			SilverButton(g, new Rectangle(0, 176, 11, 11), true);
			SilverButton(g, new Rectangle(224, 164, 44, 12), false);
			SilverButton(g, new Rectangle(224, 176, 44, 12), true);
			Lcd(g, new Rectangle(0, 294, 113, 19));
			// Paints a 19-pixel vertical colour strip at x 115 that blends from (0, 255, 60) at
			// the top to (255, 255, 0) at the bottom; its midpoint i = 9 gives t = 0.5 and the
			// colour (127, 255, 30).
			for (int i = 0; i < 19; i++)
			{
				float t = i / 18f;
				s.EqMain.SetPixel(115, 294 + i, Color.FromArgb((int)(255f * t), 255, (int)(60f * (1f - t))));
			}
		}
		BakeText(s.EqMain, "EQUALIZER", 115, 4, BsInk);
		BakeText(s.EqMain, "EQUALIZER", 115, 138, BsInk);
		BakeText(s.EqMain, "EQUALIZER", 115, 153, BsInk);
		BakeText(s.EqMain, "ON", 17, 122, BsInk);
		BakeText(s.EqMain, "ON", 76, 122, BsInk);
		BakeText(s.EqMain, "ON", 135, 122, BsInk);
		BakeText(s.EqMain, "ON", 194, 122, BsInk);
		BakeText(s.EqMain, "AUTO", 42, 122, BsInk);
		BakeText(s.EqMain, "AUTO", 101, 122, BsInk);
		BakeText(s.EqMain, "AUTO", 160, 122, BsInk);
		BakeText(s.EqMain, "AUTO", 219, 122, BsInk);
		// These x values match the lit-lamp button columns from the drawing pass; the next loop
		// puts dim lamps on the other four.
		foreach (int x in new[] { 69, 95, 187, 213 })
		{
			for (int dy = 0; dy < 2; dy++)
			{
				for (int dx = 0; dx < 2; dx++)
					s.EqMain.SetPixel(x + 2 + dx, 121 + dy, BsLed);
			}
		}
		foreach (int x in new[] { 10, 36, 128, 154 })
		{
			for (int dy = 0; dy < 2; dy++)
			{
				for (int dx = 0; dx < 2; dx++)
					s.EqMain.SetPixel(x + 2 + dx, 121 + dy, BsLedDim);
			}
		}
		BakeText(s.EqMain, "PRESETS", 228, 167, BsInk);
		BakeText(s.EqMain, "PRESETS", 228, 179, BsInk);
		// A 2 by 2 ink dot on the small released button drawn at (0, 116).
		for (int dy = 0; dy < 2; dy++)
		{
			for (int dx = 0; dx < 2; dx++)
				s.EqMain.SetPixel(2 + dx, 118 + dy, BsInk);
		}

		// ---------------- playlist / generic frames ----------------
		s.PlEdit = MakeFrameSheet("QUEUE", true);
		s.Gen = MakeGenSheet();

		// ---------------- visualizer colours ----------------
		Color[] vis = new Color[24];
		vis[0] = BsLcd;
		vis[1] = Color.FromArgb(0, 70, 0);
		for (int i = 0; i < 16; i++)
		{
			float t = i / 15f;
			// The ramp runs red to yellow in its first half and yellow to green in its second; i =
			// 7 gives t ≈ 0.467 and (255, 238, 0), and i = 8 gives t ≈ 0.533 and (238, 255, 0).
			vis[2 + i] = t < 0.5f
				? Color.FromArgb(255, (int)(255f * t * 2f), 0)
				: Color.FromArgb((int)(255f * (1f - (t - 0.5f) * 2f)), 255, 0);
		}
		for (int i = 18; i <= 22; i++)
			vis[i] = BsLed;
		vis[23] = Color.White;
		s.VisColors = vis;
		// The 16 bar brushes mirror palette entries 2 to 17 in order, and the scope brush takes
		// entry 20, which is BsLed.
		s.VisBrushes = new SolidBrush[16];
		for (int i = 0; i < 16; i++)
			s.VisBrushes[i] = new SolidBrush(vis[2 + i]);
		s.VisBg = new SolidBrush(vis[0]);
		s.VisGrid = new SolidBrush(vis[1]);
		s.VisScope = new SolidBrush(vis[20]);
		s.VisPeak = new SolidBrush(vis[23]);
		s.Parts = 12;
		return s;
	}

	// Window frame sheet (title bar pieces, corners, bottom bar) with the
	// given title; optionally with the playlist's bottom buttons.
	private static Bitmap MakeFrameSheet(string title, bool withButtons)
	{
		// Frame sheet layout: two title rows of four pieces at y 0 and 21, side pieces from y 42,
		// and bottom-bar pieces from y 72.
		Bitmap sheet = NewSheet(280, 186, BsPanel);
		using (Graphics g = Graphics.FromImage(sheet))
		{
			g.SmoothingMode = SmoothingMode.None;
			// Row 0 is the active state and row 21 the inactive one, darkened by the alpha-90
			// overlay; the four pieces are 25, 100, 25 and 25 pixels wide with one-pixel gaps.
			foreach (int y in new[] { 0, 21 })
			{
				bool active = y == 0;
				foreach (Rectangle piece in new[] { new Rectangle(0, y, 25, 20), new Rectangle(26, y, 100, 20), new Rectangle(127, y, 25, 20), new Rectangle(153, y, 25, 20) })
				{
					using (SolidBrush panel = new SolidBrush(BsPanel))
						g.FillRectangle(panel, piece);
					Rectangle bar = new Rectangle(piece.X, y + 3, piece.Width, 14);
					GoldFill(g, bar);
					if (!active)
					{
						using (SolidBrush dim = new SolidBrush(Color.FromArgb(90, 0, 0, 0)))
							g.FillRectangle(dim, bar);
					}
					Ridges(g, new Rectangle(piece.X, y + 5, piece.Width, 10));
					using (Pen black = new Pen(Color.Black))
						g.DrawLine(black, piece.X, y + 17, piece.Right - 1, y + 17);
					using (Pen hi = new Pen(BsBevelHi))
						g.DrawLine(hi, piece.X, y, piece.Right - 1, y);
				}
				// Start and end colours are both BsGoldB, so this lays a flat gold block over the
				// centre of the 100-pixel piece before the title is baked there.
				using (LinearGradientBrush gold = new LinearGradientBrush(new Rectangle(46, y + 3, 60, 14), BsGoldB, BsGoldB, 0f))
					g.FillRectangle(gold, 46, y + 3, 60, 14);
				using (Pen hi = new Pen(BsBevelHi))
					g.DrawLine(hi, 0, y, 0, y + 19);
				using (Pen lo = new Pen(BsBevelLo))
					g.DrawLine(lo, 177, y, 177, y + 19);
				// The small button at x 164 carries a 5 by 5 cross built from single ink pixels
				// below.
				SilverButton(g, new Rectangle(164, y + 5, 9, 9), false);
				using (SolidBrush ink = new SolidBrush(BsInk))
				{
					g.FillRectangle(ink, 166, y + 7, 1, 1);
					g.FillRectangle(ink, 170, y + 7, 1, 1);
					g.FillRectangle(ink, 167, y + 8, 1, 1);
					g.FillRectangle(ink, 169, y + 8, 1, 1);
					g.FillRectangle(ink, 168, y + 9, 1, 1);
					g.FillRectangle(ink, 167, y + 10, 1, 1);
					g.FillRectangle(ink, 169, y + 10, 1, 1);
					g.FillRectangle(ink, 166, y + 11, 1, 1);
					g.FillRectangle(ink, 170, y + 11, 1, 1);
				}
			}
			// Side pieces at y 42, 29 pixels tall: a plain strip at x 0 and a strip at x 31
			// holding a narrow LCD slot, followed by a released and a pressed button at x 52 and
			// 61.
			using (SolidBrush panel = new SolidBrush(BsPanel))
			{
				g.FillRectangle(panel, 0, 42, 12, 29);
				g.FillRectangle(panel, 31, 42, 20, 29);
			}
			using (Pen hi = new Pen(BsBevelHi))
				g.DrawLine(hi, 0, 42, 0, 70);
			using (Pen lo = new Pen(BsBevelLo))
				g.DrawLine(lo, 50, 42, 50, 70);
			Lcd(g, new Rectangle(35, 42, 12, 29));
			SilverButton(g, new Rectangle(52, 53, 8, 18), false);
			SilverButton(g, new Rectangle(61, 53, 8, 18), true);
			// A corner piece at x 179 and the two halves of the bottom bar, 125 and 150 pixels
			// wide, each given a dark lower edge and the bar a light left edge.
			using (SolidBrush panel = new SolidBrush(BsPanel))
			{
				g.FillRectangle(panel, 179, 0, 25, 38);
				g.FillRectangle(panel, 0, 72, 125, 38);
				g.FillRectangle(panel, 126, 72, 150, 38);
			}
			using (Pen lo = new Pen(BsBevelLo))
			{
				g.DrawLine(lo, 179, 37, 203, 37);
				g.DrawLine(lo, 0, 109, 124, 109);
				g.DrawLine(lo, 126, 109, 275, 109);
				g.DrawLine(lo, 275, 72, 275, 109);
			}
			using (Pen hi = new Pen(BsBevelHi))
				g.DrawLine(hi, 0, 72, 0, 109);
			// The button row is drawn only for frames that ask for it; the same flag guards the
			// matching labels after drawing.
			if (withButtons)
			{
				foreach (int x in new[] { 11, 40, 69, 98 })
					SilverButton(g, new Rectangle(x, 80, 22, 18), false);
				SilverButton(g, new Rectangle(229, 80, 22, 18), false);
				Lcd(g, new Rectangle(138, 80, 84, 18));
			}
			// resize grip
			using (Pen hi = new Pen(BsBevelHi))
			{
				// Three diagonal highlight lines, each starting 4 pixels further right and ending
				// 4 pixels lower, sit in the bottom-right corner.
				for (int i = 0; i < 3; i++)
					g.DrawLine(hi, 262 + i * 4, 108, 274, 96 + i * 4);
			}
		}
		// The title is centred in the 100-pixel piece at x 26; QUEUE is 25 pixels wide, so it
		// starts at 26 + 75 / 2 = 63.
		foreach (int y in new[] { 0, 21 })
			BakeText(sheet, title, 26 + (100 - title.Length * 5) / 2, y + 7, BsInk);
		if (withButtons)
		{
			BakeText(sheet, "ADD", 14, 86, BsInk);
			BakeText(sheet, "REM", 43, 86, BsInk);
			BakeText(sheet, "SEL", 72, 86, BsInk);
			BakeText(sheet, "MISC", 100, 86, BsInk);
			BakeText(sheet, "LIST", 230, 86, BsInk);
		}
		return sheet;
	}
}
