/*
 * Lays out the entries as 96×116 tiles, four to a row, on a scrolling surface, and lets the mouse
 * and the arrow keys pick one. Set replaces the whole list, works out the content height and
 * either keeps or resets the selection. Mouse clicks and key presses both go through Choose, which
 * scrolls the chosen tile into view, updates the accessible description and raises Chosen.
 * PaintContent draws only the tiles that are visible and records in LastDrawn how many of them got
 * a creature sprite.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DaldaRia {
 // A grid of the account's Pokémon, four per row, navigable with the mouse and the arrow keys.
 internal sealed class PokemonGrid : ScrollSurface {
  public static readonly Size Tile = new Size(96, 116);
  public const int Gap = 8, Columns = 4;
  private List<PokemonEntry> items = new List<PokemonEntry>();
  private int selected = -1;
  public event Action Chosen = delegate { };

  public PokemonGrid() {
   AccessibleRole = AccessibleRole.List;
   AccessibleName = "Pokémon";
   new SpriteRepaint(this, Invalidate);
  }

  public int Count { get { return items.Count; } }
  public List<PokemonEntry> Items { get { return items; } }
  public int SelectedIndex { get { return selected; } }
  public PokemonEntry Selected { get { return selected >= 0 && selected < items.Count ? items[selected] : null; } }
  public int LastDrawn { get; private set; }

  public void Set(List<PokemonEntry> list, bool first) {
   PokemonEntry prior = Selected;
   items = list ?? new List<PokemonEntry>();
   // Rows round up and the last row has no gap below it: 9 entries make (9+3)/4 = 3 rows, so
   // Content is 3*(116+8)-8 = 364.
   var rows = (items.Count + Columns - 1) / Columns;
   Content = (rows == 0 ? 0 : rows * (Tile.Height + Gap) - Gap);
   // The prior entry stays selected only on a non-first load when the new list still contains it,
   // found through Contains and IndexOf equality; otherwise the first tile is selected, or none
   // (-1) when the list is empty.
   selected = items.Count == 0 ? -1
    : !first && prior != null && items.Contains(prior) ? items.IndexOf(prior) : 0;
   if (first) ScrollTo(0, false);
   AccessibleDescription = Selected == null ? "" : Selected.Species;
   Invalidate();
   // Chosen fires on every Set, even when the selection has not changed.
   Chosen();
  }

  private Rectangle TileBox(int index) {
   var col = index % Columns; var row = index / Columns;
   // Index 5 lands in column 1, row 1, so its box is at x 104 and y 124 minus the scroll offset.
   return new Rectangle(col * (Tile.Width + Gap), row * (Tile.Height + Gap) - Offset, Tile.Width, Tile.Height);
  }
  private void Choose(int index) {
   // Picking the tile that is already selected returns early, so Chosen does not fire again and
   // the view does not scroll.
   if (index < 0 || index >= items.Count || index == selected) return;
   selected = index;
   var box = TileBox(index);
   // The view scrolls the least amount needed: a tile cut off at the top is aligned with the top
   // edge, and one cut off at the bottom is aligned with the bottom edge.
   if (box.Y < 0) ScrollTo(Offset + box.Y, true);
   else if (box.Bottom > Height) ScrollTo(Offset + (box.Bottom - Height), true);
   AccessibleDescription = items[index].Species;
   Invalidate();
   Chosen();
  }

  protected override void OnMouseDown(MouseEventArgs e) {
   base.OnMouseDown(e);
   if (e.Button != MouseButtons.Left || OnThumb(e.Location)) return;
   if (CanSelect) Select();
   for (int i = 0; i < items.Count; i++)
    if (TileBox(i).Contains(e.Location)) { Choose(i); break; }
  }

  protected override bool IsInputKey(Keys key) {
   // Left and Right are declared as input keys so they reach OnKeyDown instead of moving focus.
   return key == Keys.Left || key == Keys.Right || base.IsInputKey(key);
  }

  protected override void OnKeyDown(KeyEventArgs e) {
   if (e.Modifiers == Keys.None && items.Count > 0) {
    var target = -1;
    switch (e.KeyCode) {
     // Every move is clamped to the list, so at an edge the target equals the current selection
     // and Choose does nothing.
     case Keys.Left: target = Math.Max(0, selected - 1); break;
     case Keys.Right: target = Math.Min(items.Count - 1, selected + 1); break;
     case Keys.Up: target = selected - Columns >= 0 ? selected - Columns : selected; break;
     case Keys.Down: target = selected + Columns < items.Count ? selected + Columns : selected; break;
     case Keys.Home: target = 0; break;
     case Keys.End: target = items.Count - 1; break;
    }
    // Only the keys in the switch set a target; all other keys, and any key pressed with a
    // modifier, go on to the base handler.
    if (target >= 0) { Choose(target); e.Handled = true; return; }
   }
   base.OnKeyDown(e);
  }

  protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
  protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

  protected override void PaintContent(Graphics g) {
   var drawn = 0;
   for (int i = 0; i < items.Count; i++) {
    var box = TileBox(i);
    if (box.Bottom < 0 || box.Y > Height) continue;
    var entry = items[i];
    var on = (i == selected);
    // Null Fainted or Shiny values count as false.
    bool dead = entry.Fainted == true, shiny = entry.Shiny == true;
    var fill = on ? Ui.Mix(Ui.Accent, Ui.Raised, 0.08f) : Ui.Raised;
    Ui.Fill(g, box, 10, fill);
    if (on) using (var p = Ui.Rounded(new RectangleF(box.X + 1, box.Y + 1, box.Width - 2, box.Height - 2), 9))
     using (var pen = new Pen(Ui.Accent, 2f)) g.DrawPath(pen, p);
    else Ui.Frame(g, box, 10, shiny ? Ui.Mix(Ui.Accent, Ui.Raised, 0.5f) : Ui.Border);
    if (on && Focused && ShowFocusCues) Ui.Frame(g, RectangleF.Inflate(box, -4, -4), 7, Ui.Mix(Ui.Accent, fill, 0.7f));

    var figure = new Rectangle(box.X + 10, box.Y + 18, box.Width - 20, 56);
    Rectangle measured;
    // A ball is drawn in place of the creature when Looktype is not positive or when
    // Stage.Creature returns true; only the other case adds to LastDrawn.
    if (entry.Looktype <= 0 || Stage.Creature(g, entry.Looktype, figure, dead, out measured))
     Stage.Ball(g, new RectangleF(figure.X + figure.Width / 2f - 14, figure.Bottom - 30, 28, 28), fill);
    else drawn++;

    if (entry.Stars != null && entry.Stars.Value > 0)
     for (int k = 0; k < entry.Stars.Value; k++)
      Icons.Star(g, new RectangleF(box.X + 7 + k * 9, box.Y + 6, 8, 8), Ui.Accent);
    if (shiny) Icons.Draw(g, Icon.Sparkle, new RectangleF(box.Right - 19, box.Y + 4, 14, 14), Ui.Accent);

    Ui.CenteredLine(g, string.IsNullOrEmpty(entry.Species) ? "Pokémon" : entry.Species, Ui.Semibold(12),
     dead ? Ui.Soft : Ui.Text, box.X + 5, box.Width - 10, box.Y + 86);
    if (dead) Ui.CenteredLine(g, "desmaiado", Ui.Semibold(11), Ui.Red, box.X + 5, box.Width - 10, box.Y + 103);
    else if (entry.Level != null)
     Ui.CenteredLine(g, "Nível " + entry.Level.Value, Ui.Mono(10.5f), Ui.Faint, box.X + 5, box.Width - 10, box.Y + 103);
   }
   LastDrawn = drawn;
  }
 }
}
