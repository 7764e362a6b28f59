using System;
using System.Collections.Generic;
using System.Drawing;

namespace ObtaTixLib
{
	/// <summary>
	/// Wraps and draws text for the owner-drawn lists and text controls.
	/// </summary>
	public class DrawUtil
	{
		public static int GetFontLineHeight(Font f)
		{
			return f.Height;
		}

		/// <summary>
		/// Splits text into the lines that fit width: at line breaks, then between words. A word
		/// wider than width is cut where it no longer fits.
		/// </summary>
		public static string[] GetLinesForRendering(Graphics g, string text, Font f, int width)
		{
			List<string> lines = new List<string>();
			foreach (string paragraph in (text == null ? "" : text).Replace("\r", "").Split('\n'))
			{
				string line = "";
				foreach (string word in paragraph.Split(' '))
				{
					string candidate = line.Length == 0 ? word : line + " " + word;
					if (fits(g, candidate, f, width))
					{
						line = candidate;
						continue;
					}
					if (line.Length > 0)
					{
						lines.Add(line);
					}
					line = word;
					while (line.Length > 1 && !fits(g, line, f, width))
					{
						int n = line.Length - 1;
						while (n > 1 && !fits(g, line.Substring(0, n), f, width))
						{
							n--;
						}
						lines.Add(line.Substring(0, n));
						line = line.Substring(n);
					}
				}
				lines.Add(line);
			}
			return lines.ToArray();
		}

		private static bool fits(Graphics g, string s, Font f, int width)
		{
			return g.MeasureString(s, f).Width <= width;
		}

		public static int GetMultilineRenderHeight(string text, Graphics g, Font f, int width)
		{
			return GetLinesForRendering(g, text, f, width).Length * GetFontLineHeight(f);
		}

		/// <summary>
		/// Draws the lines from (x, y) down, lineHeight apart.
		/// </summary>
		public static void DrawTextLines(int x, int y, int lineHeight, Font f, Color c, string[] lines, Graphics g)
		{
			Brush brush = new SolidBrush(c);
			for (int i = 0; i < lines.Length; i++)
			{
				g.DrawString(lines[i], f, brush, x, y + i * lineHeight);
			}
			brush.Dispose();
		}
	}
}
