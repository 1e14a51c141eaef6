/*
 * Lays out one changelog entry once for a given width, then paints it at any position. The
 * constructor wraps the title and each change into lines and totals the height from the style's
 * pitches and gaps. Paint walks the same lines with the same pitches, so what it draws fits within
 * Height.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DaldaRia
{
    // The laid-out form of one changelog entry: a tag and date line, the
    // title's lines and the lines of each change.
    sealed class EntryLayout
    {
        // The height of the tag and date line.
        const int MetaLine = 15;

        readonly ChangelogEntry entry;
        readonly EntryStyle style;
        readonly List<string> title;
        readonly List<List<string>> items;

        public readonly int Height;

        public EntryLayout(ChangelogEntry entry, EntryStyle style, int width)
        {
            this.entry = entry;
            this.style = style;
            title = Ui.Lines(entry.title, style.Title, width);
            // Changes wrap narrower by style.Dash because Paint indents their text by that much to
            // leave room for the leading dash.
            items = entry.items.Select(
                delegate (string item) { return Ui.Lines(item, style.Item, width - style.Dash); }).ToList();

            Height = MetaLine + style.TitleGap +
                title.Count * style.TitleLine;
            // Gaps fall only between changes. Changes of 1 and 3 lines add ItemsGap + 4 * ItemLine
            // + one ItemGap, and with no changes ItemsGap is left out as well.
            if (items.Count > 0)
                Height += style.ItemsGap + items.Sum(
                    delegate (List<string> lines) { return lines.Count * style.ItemLine; }) +
                    (items.Count - 1) * style.ItemGap;
        }

        // The entry's yyyy-MM-dd date written as dd/MM/yyyy.
        public static string Date(ChangelogEntry entry)
        {
            // ParseExact throws FormatException unless the text matches yyyy-MM-dd exactly.
            return DateTime.ParseExact(entry.date, "yyyy-MM-dd", CultureInfo.InvariantCulture)
                .ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        }

        public void Paint(Graphics g, int x, int y)
        {
            Font mono = Ui.Mono(11.0f);
            // Top of the mono cell, centred in the 15-pixel meta line. A 13-pixel cell gives (15 -
            // 13) / 2 = 1.
            int centre = y + (MetaLine - Ui.Cell(mono)) / 2;
            Ui.Draw(g, Date(entry), mono, Ui.Muted, Ui.Tracked(g, entry.tag, mono, Ui.Accent, x, centre, 1) + 12, centre);
            y += MetaLine + style.TitleGap;

            Ui.DrawLines(g, title, style.Title, Ui.Text, x, y, style.TitleLine);
            y += title.Count * style.TitleLine + style.ItemsGap;

            foreach (List<string> item in items)
            {
                Ui.DrawLine(g, "-", style.Item, Ui.Dash, x, y, style.ItemLine);
                Ui.DrawLines(g, item, style.Item, style.Ink, x + style.Dash, y, style.ItemLine);
                y += item.Count * style.ItemLine + style.ItemGap;
            }
        }
    }
}
