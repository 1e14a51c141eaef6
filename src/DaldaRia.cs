/*
 * Paints two small custom controls and a set of vector icons with GDI+, and declares plain data
 * classes. PageButton and PlayChoice draw themselves in OnPaint and take their glyphs from Icons.
 * Every Icons drawing method saves the Graphics state, changes smoothing and transforms, and
 * restores the state in a finally block, so a caller's own transforms survive. Icons.Draw maps a
 * 24-unit design grid onto the target box before Paint picks the shapes for one icon. PlayChoice
 * asks Stage for a portrait when a character is set and draws it on each repaint. The data classes
 * only hold values and use snake_case property names.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DaldaRia
{
    // A quiet page step. The chevron icon is turned a quarter to point sideways.
    internal sealed class PageButton : Clickable
    {
        /// <summary>
        /// Set once in the constructor; it chooses both the chevron's rotation and the accessible
        /// name.
        /// </summary>
        readonly bool forward;

        public PageButton(bool forward)
        {
            this.forward = forward;
            Size = new Size(32, 30);
            // The button starts hidden, and nothing in this class shows it, so its owner has to
            // set Visible.
            Visible = false;
            AccessibleName = forward ? "Próximos personagens" : "Personagens anteriores";
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var bounds = new RectangleF(0, 0, Width, Height);
            // The hover fill is skipped while disabled, so a disabled button never lights up. The
            // frame takes the accent colour only while FocusRing is set.
            if (Hover && Enabled) Ui.Fill(g, bounds, 6, Ui.Hover);
            Ui.Frame(g, bounds, 6, FocusRing ? Ui.Accent : Ui.Outline);

            const int side = 14;
            // Centres a 14-pixel square: at the default 32x30 size the box starts at (9, 8).
            var box = new RectangleF(Width / 2f - side / 2f, Height / 2f - side / 2f, side, side);
            // The rotation below must not leak into anything painted after the icon, so the state
            // is saved here and restored after drawing.
            var state = g.Save();
            // The chevron draws pointing down, and a page moves sideways - so the direction is the
            // icon turned a quarter, about its own centre.
            g.TranslateTransform(box.X + side / 2f, box.Y + side / 2f);
            // GDI+ turns positive angles clockwise on screen, so the down-pointing chevron turned
            // by -90 points right (forward) and turned by 90 points left (back).
            g.RotateTransform(forward ? -90 : 90);
            g.TranslateTransform(-(box.X + side / 2f), -(box.Y + side / 2f));
            // Colour precedence: disabled wins over hover, and hover wins over the resting colour.
            Icons.Draw(g, Icon.Chevron, box, !Enabled ? Ui.Off : Hover ? Ui.Text : Ui.Control);
            g.Restore(state);
        }
    }

    // The character chosen to play. Until a character is chosen it shows the hint as a
    // placeholder; once there is one, its portrait, name and level show instead.
    internal sealed class PlayChoice : Surface
    {
        public const string Hint = "Escolha um personagem";

        /// <summary>
        /// Tile is the portrait's side in pixels. The same Zoom value goes to both Stage.Request
        /// and Stage.Tile, so the request and the draw agree.
        /// </summary>
        const int Tile = 48;
        const int Zoom = 2;

        /// <summary>
        /// Null means nothing is chosen. Character, HintShown and the paint branch all derive from
        /// this field.
        /// </summary>
        CharacterInfo character;

        public PlayChoice()
        {
            Size = new Size(204, 60);
            // Passes this control's Invalidate method to a SpriteRepaint as a callback; the
            // instance is not kept in a field.
            new SpriteRepaint(this, Invalidate);
        }

        public string Character { get { return character != null ? character.Name : ""; } }
        /// <summary>
        /// HintShown is empty exactly when a character is set. Character can still be empty if the
        /// chosen character's name is empty.
        /// </summary>
        public string HintShown { get { return character != null ? "" : Hint; } }
        /// <summary>
        /// Updated only inside OnPaint, so it reflects the last paint and not the last Set. It is
        /// false whenever no character is chosen.
        /// </summary>
        public bool LastSilhouette { get; private set; }

        public void Set(CharacterInfo info)
        {
            // The check is by reference: passing the same instance again skips both the request
            // and the repaint. An equal but distinct object still triggers both, and null after
            // null returns at once.
            if (ReferenceEquals(info, character)) return;
            character = info;
            // Clearing with null requests nothing; the repaint alone brings back the placeholder.
            if (info != null) Stage.Request(info.Look, Zoom);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // Centres the tile vertically: with Height 60 and Tile 48, it sits at y = 6.
            var tile = new Rectangle(0, (Height - Tile) / 2, Tile, Tile);
            // Short-circuits when there is no character, so Stage.Tile is only called with a real
            // Look.
            LastSilhouette = character != null && Stage.Tile(g, tile, character.Look, Zoom, BackColor, false);

            // Text starts 12 pixels right of the tile, at x = 60.
            int x = Tile + 12;
            if (character == null)
            {
                Ui.Fill(g, tile, 10, Ui.Track);
                Ui.Frame(g, tile, 10, Ui.Outline);
                // Insetting by 13 on each side leaves a 22-pixel icon inside the 48-pixel tile.
                Icons.Draw(g, Icon.Account, RectangleF.Inflate(tile, -13f, -13f), Ui.Off);
                Ui.Middle(g, Hint, Ui.Sans(13), Ui.Muted, x, Height / 2);
                return;
            }

            Font name = Ui.Semibold(14);
            Ui.Draw(g, character.Name, name, Ui.Text, new Rectangle(x, Height / 2 - 10 - Ui.Cell(name) / 2,
                                                                     Width - x, Ui.Cell(name)),
                    TextFormatFlags.EndEllipsis);
            Ui.Middle(g, "Nível " + character.Level, Ui.Mono(11.5f), Ui.Faint, x, Height / 2 + 11);
        }
    }

    // Line icons, the pokeball and the avatar, drawn with GDI+. Icons are laid out on a 24-unit
    // grid and scaled into their box.
    internal static class Icons
    {
        /// <summary>
        /// Scale is the smaller box side divided by 24, and the scaled square is centred in the
        /// box. A 40x20 box gives scale 0.833 and a 20-pixel square shifted 10 pixels right.
        /// </summary>
        public static void Draw(Graphics g, Icon icon, RectangleF box, Color color)
        {
            var state = g.Save();
            try
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                float scale = Math.Min(box.Width, box.Height) / 24f;
                g.TranslateTransform(box.X + (box.Width - 24 * scale) / 2, box.Y + (box.Height - 24 * scale) / 2);
                g.ScaleTransform(scale, scale);
                // GDI+ scales pen widths by the world transform, so the 1.8-unit stroke stays in
                // proportion: in a 14-pixel box it is about 1.05 pixels. The pen is disposed as
                // soon as the icon is drawn.
                using (Pen pen = Ui.Stroke(color, 1.8f, true)) Paint(g, icon, pen);
            }
            finally { g.Restore(state); }
        }

        /// <summary>
        /// Coordinates here are on the 24-unit grid. An Icon value without a case draws nothing,
        /// and News shares Sparkle's shapes.
        /// </summary>
        static void Paint(Graphics g, Icon icon, Pen pen)
        {
            switch (icon)
            {
                case Icon.Home:
                    Ui.Polyline(g, pen, 0, 0, 3.5f, 11, 12, 4, 20.5f, 11);
                    Ui.Polyline(g, pen, 0, 0, 6, 9.5f, 6, 19.5f, 18, 19.5f, 18, 9.5f);
                    Ui.Polyline(g, pen, 0, 0, 10, 19.5f, 10, 14, 14, 14, 14, 19.5f);
                    break;
                case Icon.News:
                case Icon.Sparkle:
                    // Both sparkles go into one path and one DrawPath call: a large one at (10,
                    // 13.5) with reach 7.5 and a small one at (18.5, 5.5) with reach 3.
                    using (var path = new GraphicsPath()) { Sparkle(path, 10, 13.5f, 7.5f); Sparkle(path, 18.5f, 5.5f, 3); g.DrawPath(pen, path); }
                    break;
                case Icon.Account:
                    g.DrawEllipse(pen, 8, 3.5f, 8, 8);
                    // The shoulders are two quarter arcs joined by a straight top edge, with short
                    // vertical ends.
                    using (var path = new GraphicsPath())
                    {
                        path.AddLine(4.5f, 20.5f, 4.5f, 19.5f);
                        path.AddArc(4.5f, 15, 9, 9, 180, 90);
                        path.AddLine(9, 15, 15, 15);
                        path.AddArc(10.5f, 15, 9, 9, 270, 90);
                        path.AddLine(19.5f, 19.5f, 19.5f, 20.5f);
                        g.DrawPath(pen, path);
                    }
                    break;
                case Icon.Shield:
                    using (var path = new GraphicsPath())
                    {
                        path.AddLine(12, 3, 19.5f, 6); path.AddLine(19.5f, 6, 19.5f, 11.5f);
                        path.AddBezier(19.5f, 11.5f, 19.5f, 16, 16.5f, 19.5f, 12, 21);
                        path.AddBezier(12, 21, 7.5f, 19.5f, 4.5f, 16, 4.5f, 11.5f);
                        path.AddLine(4.5f, 11.5f, 4.5f, 6); path.CloseFigure();
                        g.DrawPath(pen, path);
                    }
                    // The check mark sits inside the shield outline drawn above.
                    Ui.Polyline(g, pen, 0, 0, 8.75f, 12, 11, 14.25f, 15.5f, 9.75f);
                    break;
                case Icon.Chevron:
                    // A V that points down. PageButton rotates this shape and depends on that
                    // orientation.
                    Ui.Polyline(g, pen, 0, 0, 6, 9, 12, 15, 18, 9);
                    break;
                case Icon.AddAccount:
                    g.DrawEllipse(pen, 5.5f, 4, 7, 7);
                    using (var path = new GraphicsPath())
                    {
                        path.AddLine(2.5f, 20, 2.5f, 19);
                        path.AddArc(2.5f, 14.5f, 8, 8, 180, 90);
                        path.AddLine(6.5f, 14.5f, 11.5f, 14.5f);
                        path.AddArc(7.5f, 14.5f, 8, 8, 270, 90);
                        path.AddLine(15.5f, 18.5f, 15.5f, 20);
                        g.DrawPath(pen, path);
                    }
                    g.DrawLine(pen, 19.5f, 8, 19.5f, 14);
                    g.DrawLine(pen, 16.5f, 11, 22.5f, 11);
                    break;
                case Icon.Logout:
                    using (var path = new GraphicsPath())
                    {
                        // The arcs sweep with negative angles, anticlockwise, so the bracket runs
                        // from the top edge round the left side to the bottom edge. It opens to
                        // the right, where the arrow exits.
                        path.AddLine(10, 4, 6.5f, 4); path.AddArc(4, 4, 5, 5, 270, -90);
                        path.AddLine(4, 6.5f, 4, 17.5f); path.AddArc(4, 15, 5, 5, 180, -90);
                        path.AddLine(6.5f, 20, 10, 20);
                        g.DrawPath(pen, path);
                    }
                    g.DrawLine(pen, 10, 12, 20.5f, 12);
                    Ui.Polyline(g, pen, 0, 0, 16.5f, 8, 20.5f, 12, 16.5f, 16);
                    break;
                case Icon.Trash:
                    g.DrawLine(pen, 4, 7, 20, 7);
                    Ui.Polyline(g, pen, 0, 0, 9, 7, 9, 4.5f, 15, 4.5f, 15, 7);
                    Ui.Polyline(g, pen, 0, 0, 6, 7, 7, 20, 17, 20, 18, 7);
                    g.DrawLine(pen, 10, 10.5f, 10, 16.5f);
                    g.DrawLine(pen, 14, 10.5f, 14, 16.5f);
                    break;
                case Icon.Check:
                    Ui.Polyline(g, pen, 0, 0, 5, 12.5f, 9.5f, 17, 19, 7.5f);
                    break;
                case Icon.Crown:
                    using (var path = new GraphicsPath())
                    {
                        path.AddLines(new[] { new PointF(4, 17.5f), new PointF(3, 8), new PointF(8.5f, 12f),
                                              new PointF(12, 5), new PointF(15.5f, 12f), new PointF(21, 8), new PointF(20, 17.5f) });
                        path.CloseFigure();
                        g.DrawPath(pen, path);
                    }
                    g.DrawLine(pen, 5, 20.5f, 19, 20.5f);
                    break;
                case Icon.Calendar:
                    using (var path = Ui.Rounded(new RectangleF(4, 5.5f, 16, 14.5f), 2.5f)) g.DrawPath(pen, path);
                    g.DrawLine(pen, 4, 10, 20, 10);
                    g.DrawLine(pen, 8.5f, 3.5f, 8.5f, 7);
                    g.DrawLine(pen, 15.5f, 3.5f, 15.5f, 7);
                    break;
                case Icon.Lock:
                    using (var path = Ui.Rounded(new RectangleF(5, 10.5f, 14, 10), 2.5f)) g.DrawPath(pen, path);
                    using (var path = new GraphicsPath())
                    {
                        path.AddLine(8, 10.5f, 8, 7.5f);
                        // A 180-degree sweep starting at 180 traces the shackle's top half from
                        // the left post to the right post.
                        path.AddArc(8, 3.5f, 8, 8, 180, 180);
                        path.AddLine(16, 7.5f, 16, 10.5f);
                        g.DrawPath(pen, path);
                    }
                    g.DrawLine(pen, 12, 14.5f, 12, 16.5f);
                    break;
                case Icon.Mail:
                    using (var path = Ui.Rounded(new RectangleF(3.5f, 5.5f, 17, 13), 2.5f)) g.DrawPath(pen, path);
                    Ui.Polyline(g, pen, 0, 0, 4.5f, 7.5f, 12, 13, 19.5f, 7.5f);
                    break;
                case Icon.Grid:
                    var squares = new[] { new RectangleF(4, 4, 7, 7), new RectangleF(13, 4, 7, 7), new RectangleF(4, 13, 7, 7), new RectangleF(13, 13, 7, 7) };
                    // Each square gets its own rounded path, disposed on every loop pass.
                    foreach (var square in squares) using (var path = Ui.Rounded(square, 2)) g.DrawPath(pen, path);
                    break;
                case Icon.People:
                    g.DrawEllipse(pen, 5, 5, 7, 7);
                    using (var path = new GraphicsPath())
                    {
                        path.AddLine(2.5f, 20, 2.5f, 19);
                        path.AddArc(2.5f, 15, 8, 8, 180, 90);
                        path.AddLine(6.5f, 15, 10.5f, 15);
                        path.AddArc(6.5f, 15, 8, 8, 270, 90);
                        path.AddLine(14.5f, 19, 14.5f, 20);
                        g.DrawPath(pen, path);
                    }
                    // The second head is an open 300-degree arc starting at 200 degrees, leaving a
                    // gap on its lower left.
                    using (var path = new GraphicsPath()) { path.AddArc(13.5f, 6, 6, 6, 200, 300); g.DrawPath(pen, path); }
                    Ui.Polyline(g, pen, 0, 0, 17, 15, 18.5f, 15, 21.5f, 18, 21.5f, 20);
                    break;
                case Icon.Diamond:
                    using (var path = new GraphicsPath())
                    {
                        path.AddLines(new[] { new PointF(7, 4.5f), new PointF(17, 4.5f), new PointF(21, 9.5f),
                                              new PointF(12, 20.5f), new PointF(3, 9.5f) });
                        path.CloseFigure();
                        g.DrawPath(pen, path);
                    }
                    g.DrawLine(pen, 3, 9.5f, 21, 9.5f);
                    Ui.Polyline(g, pen, 0, 0, 10, 4.5f, 8.5f, 9.5f, 12, 20.5f, 15.5f, 9.5f, 14, 4.5f);
                    break;
                case Icon.Pokedex:
                    using (var path = Ui.Rounded(new RectangleF(4.5f, 3, 15, 18), 2.5f)) g.DrawPath(pen, path);
                    g.DrawEllipse(pen, 7.5f, 6, 4.5f, 4.5f);
                    g.DrawLine(pen, 15, 7.5f, 16.5f, 7.5f);
                    g.DrawLine(pen, 7.5f, 14, 16.5f, 14);
                    g.DrawLine(pen, 7.5f, 17.5f, 13, 17.5f);
                    break;
                case Icon.Flag:
                    g.DrawLine(pen, 5.5f, 3, 5.5f, 21);
                    using (var path = new GraphicsPath())
                    {
                        path.AddLines(new[] { new PointF(5.5f, 4), new PointF(19, 4), new PointF(15.5f, 8.75f), new PointF(19, 13.5f), new PointF(5.5f, 13.5f) });
                        g.DrawPath(pen, path);
                    }
                    break;
                case Icon.Hammer:
                    using (var path = new GraphicsPath())
                    {
                        path.AddLines(new[] { new PointF(6, 4), new PointF(16, 4), new PointF(19.5f, 7), new PointF(16, 10), new PointF(6, 10) });
                        path.CloseFigure();
                        g.DrawPath(pen, path);
                    }
                    g.DrawLine(pen, 11, 10, 11, 21);
                    break;
                case Icon.Alert:
                    using (var path = new GraphicsPath())
                    {
                        path.AddLines(new[] { new PointF(12, 3.5f), new PointF(21.5f, 20), new PointF(2.5f, 20) });
                        path.CloseFigure();
                        g.DrawPath(pen, path);
                    }
                    g.DrawLine(pen, 12, 9.5f, 12, 14);
                    // A 0.2-unit segment stands in as the dot under the exclamation stroke.
                    g.DrawLine(pen, 12, 17, 12, 17.2f);
                    break;
                case Icon.Info:
                    g.DrawEllipse(pen, 3.5f, 3.5f, 17, 17);
                    g.DrawLine(pen, 12, 11, 12, 16.5f);
                    // The same short-segment dot, placed above the info stem.
                    g.DrawLine(pen, 12, 7.8f, 12, 8);
                    break;
                case Icon.Monitor:
                    using (var path = Ui.Rounded(new RectangleF(3, 4, 18, 12.5f), 2.5f)) g.DrawPath(pen, path);
                    g.DrawLine(pen, 12, 16.5f, 12, 20);
                    g.DrawLine(pen, 8, 20, 16, 20);
                    break;
                case Icon.Login:
                    using (var path = new GraphicsPath())
                    {
                        path.AddLine(14, 4, 17.5f, 4); path.AddArc(15, 4, 5, 5, 270, 90);
                        path.AddLine(20, 6.5f, 20, 17.5f); path.AddArc(15, 15, 5, 5, 0, 90);
                        path.AddLine(17.5f, 20, 14, 20);
                        g.DrawPath(pen, path);
                    }
                    g.DrawLine(pen, 3.5f, 12, 14, 12);
                    Ui.Polyline(g, pen, 0, 0, 10, 8, 14, 12, 10, 16);
                    break;
                case Icon.Key:
                    g.DrawEllipse(pen, 3, 8, 8, 8);
                    g.DrawLine(pen, 11, 12, 21, 12);
                    g.DrawLine(pen, 17.5f, 12, 17.5f, 15.5f);
                    g.DrawLine(pen, 20.5f, 12, 20.5f, 14.5f);
                    break;
                case Icon.Clock:
                    g.DrawEllipse(pen, 3.5f, 3.5f, 17, 17);
                    Ui.Polyline(g, pen, 0, 0, 12, 7.5f, 12, 12, 15.5f, 14);
                    break;
            }
        }

        // A filled pokéball, rotated by `angle`.
        public static void Pokeball(Graphics g, RectangleF box, float angle)
        {
            var state = g.Save();
            try
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Translating to the centre before rotating makes the ball spin about its own
                // middle. Its size comes from the smaller side.
                float radius = Math.Min(box.Width, box.Height) / 2;
                g.TranslateTransform(box.X + box.Width / 2, box.Y + box.Height / 2);
                g.RotateTransform(angle);

                var disc = new RectangleF(-radius, -radius, radius * 2, radius * 2);
                Color line = Color.FromArgb(20, 24, 22);

                using (var brush = new SolidBrush(Color.FromArgb(238, 240, 234))) g.FillEllipse(brush, disc);
                // In GDI+ angles, a pie from 180 sweeping 180 covers the upper half, so the red
                // fill lies over the light disc's top.
                using (var brush = new SolidBrush(Ui.RedFill)) g.FillPie(brush, disc.X, disc.Y, disc.Width, disc.Height, 180, 180);
                // Alpha 90 of 255 gives a faint white glint on the upper left.
                using (var brush = new SolidBrush(Color.FromArgb(90, 255, 255, 255)))
                    g.FillEllipse(brush, -radius * 0.62f, -radius * 0.78f, radius * 0.42f, radius * 0.3f);

                // The band is 20% of the radius but never below 1.2 pixels: radius 10 gives 2.
                float strap = Math.Max(1.2f, radius * 0.2f);
                using (var brush = new SolidBrush(line)) g.FillRectangle(brush, -radius, -strap / 2, radius * 2, strap);
                // Inset by half the pen width so the outline stays inside the disc instead of
                // straddling its edge.
                using (var pen = new Pen(line, Math.Max(1f, radius * 0.13f))) g.DrawEllipse(pen, RectangleF.Inflate(disc, -pen.Width / 2, -pen.Width / 2));

                // Paint order matters here: the dark disc of radius 0.42r comes first, then the
                // light disc of 0.24r on top, which leaves a dark ring.
                var center = radius * 0.42f;
                using (var brush = new SolidBrush(line)) g.FillEllipse(brush, -center, -center, center * 2, center * 2);
                center = radius * 0.24f;
                using (var brush = new SolidBrush(Color.FromArgb(238, 240, 234))) g.FillEllipse(brush, -center, -center, center * 2, center * 2);
            }
            finally { g.Restore(state); }
        }

        // A pokéball in outline, drawn in `color`.
        public static void PokeballOutline(Graphics g, RectangleF box, Color color, float width)
        {
            var state = g.Save();
            try
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Shrinking the radius by half the stroke width keeps the whole stroke inside the
                // box.
                float radius = Math.Min(box.Width, box.Height) / 2 - width / 2;
                float cx = box.X + box.Width / 2, cy = box.Y + box.Height / 2;
                float center = radius * 0.3f;
                using (var pen = new Pen(color, width))
                {
                    g.DrawEllipse(pen, cx - radius, cy - radius, radius * 2, radius * 2);
                    // The centre line is drawn as two pieces that stop at the inner ring's radius,
                    // 0.3r, so it never crosses the ring.
                    g.DrawLine(pen, cx - radius, cy, cx - center, cy);
                    g.DrawLine(pen, cx + center, cy, cx + radius, cy);
                    g.DrawEllipse(pen, cx - center, cy - center, center * 2, center * 2);
                }
            }
            finally { g.Restore(state); }
        }

        // A filled five-pointed star.
        public static void Star(Graphics g, RectangleF box, Color color)
        {
            var state = g.Save();
            try
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                float radius = Math.Min(box.Width, box.Height) / 2;
                float cx = box.X + box.Width / 2;
                // Nudged down by 8% of the radius, because a star's points leave more empty space
                // below than above.
                float cy = box.Y + box.Height / 2 + radius * 0.08f;
                var points = new PointF[10];
                for (int i = 0; i < 10; i++)
                {
                    // Ten points 36 degrees apart, starting straight up. Even indices sit on the
                    // outer radius and odd indices at 0.45 of it.
                    double angle = -Math.PI / 2 + i * Math.PI / 5;
                    float r = i % 2 == 0 ? radius : radius * 0.45f;
                    points[i] = new PointF(cx + (float)(Math.Cos(angle) * r), cy + (float)(Math.Sin(angle) * r));
                }
                using (var brush = new SolidBrush(color)) g.FillPolygon(brush, points);
            }
            finally { g.Restore(state); }
        }

        /// <summary>
        /// Four Béziers run between the four tips on the axes, with both control points at (±k, ±k)
        /// close to the centre, k = 0.18r. This pinches each side inward. StartFigure keeps each
        /// sparkle separate when several share one path.
        /// </summary>
        static void Sparkle(GraphicsPath path, float cx, float cy, float r)
        {
            float k = r * 0.18f;
            path.StartFigure();
            path.AddBezier(cx, cy - r, cx + k, cy - k, cx + k, cy - k, cx + r, cy);
            path.AddBezier(cx + r, cy, cx + k, cy + k, cx + k, cy + k, cx, cy + r);
            path.AddBezier(cx, cy + r, cx - k, cy + k, cx - k, cy + k, cx - r, cy);
            path.AddBezier(cx - r, cy, cx - k, cy - k, cx - k, cy - k, cx, cy - r);
            path.CloseFigure();
        }

        // The character card's avatar: the first letter of the name on an accent gradient.
        public static string Initial(string name)
        {
            // Null becomes empty, and empty or whitespace-only names give "?". StringInfo takes
            // the first text element, so a surrogate pair or a letter with combining marks stays
            // whole before upper-casing. For example, "  ana" gives "A".
            string letters = (name ?? "").Trim();
            return letters.Length > 0
                ? new StringInfo(letters).SubstringByTextElements(0, 1).ToUpperInvariant()
                : "?";
        }

        public static void Avatar(Graphics g, RectangleF box, string name, bool lit)
        {
            var state = g.Save();
            try
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The fill is a 60-degree gradient between two accent and green tints mixed toward
                // the background.
                using (var fill = new LinearGradientBrush(box, Ui.Mix(Ui.Accent, Ui.Background, 0.22f), Ui.Mix(Ui.Green, Ui.Background, 0.16f), 60))
                    g.FillEllipse(fill, box);
                // A lit avatar gets the full accent edge; otherwise the edge is mixed further
                // toward the background. The width is box/22 but at least 1, so a 44-pixel box
                // gets 2, inset by half a stroke to stay inside.
                using (var edge = new Pen(lit ? Ui.Accent : Ui.Mix(Ui.Accent, Ui.Background, 0.55f), Math.Max(1f, box.Width / 22f)))
                    g.DrawEllipse(edge, RectangleF.Inflate(box, -edge.Width / 2, -edge.Width / 2));
                // The letter is 46% of the box height, rounded: 20 for a 44-pixel box. The text
                // rectangle is then shifted 1 pixel down.
                Font font = Ui.Semibold((float)Math.Round(box.Height * 0.46f));
                var text = Rectangle.Round(box);
                text.Offset(0, 1);
                Ui.Draw(g, Initial(name), font, Ui.Text, text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            finally { g.Restore(state); }
        }
    }

    /// <summary>
    /// One element of Manifest.files: a path together with a sha256 string, a size and a url.
    /// </summary>
    public sealed class Entry
    {
        public string path { get; set; }
        public string sha256 { get; set; }
        public long size { get; set; }
        public string url { get; set; }
    }

    /// <summary>
    /// A single item with its own url, sha256 and size, held alongside the per-file list in
    /// Manifest.pack.
    /// </summary>
    public sealed class Pack
    {
        public string url { get; set; }
        public string sha256 { get; set; }
        public long size { get; set; }
    }

    /// <summary>
    /// Lowercase snake_case names are kept as written. JavaScriptSerializer matches keys to
    /// property names, so renaming one would change the key it maps to.
    /// </summary>
    public sealed class Manifest
    {
        public int schema { get; set; }
        public int minimum_launcher { get; set; }
        public string release_id { get; set; }
        public string asset_id { get; set; }
        public string executable { get; set; }
        public List<Entry> files { get; set; }
        public Pack pack { get; set; }
    }

    /// <summary>
    /// One record in Journal.files: a path plus the two flags had_original and remove.
    /// </summary>
    public sealed class Change
    {
        public string path { get; set; }
        public bool had_original { get; set; }
        public bool remove { get; set; }
    }

    public sealed class Journal
    {
        public List<Change> files { get; set; }
    }

    /// <summary>
    /// Holds only a release_id string.
    /// </summary>
    public sealed class Installed
    {
        public string release_id { get; set; }
    }

    /// <summary>
    /// Public fields rather than properties. The strings start as empty instead of null, and
    /// Current starts false.
    /// </summary>
    public sealed class PeekResult
    {
        public bool Current;
        public string ReleaseId = "";
        public string AssetId = "";
    }

    /// <summary>
    /// Carries two ids, two counts and a packed flag.
    /// </summary>
    public sealed class SyncResult
    {
        public string release_id { get; set; }
        public string asset_id { get; set; }
        public int downloaded { get; set; }
        public int removed { get; set; }
        public bool packed { get; set; }
    }

    /// <summary>
    /// Its shape matches Pack, plus a schema number.
    /// </summary>
    public sealed class LauncherRelease
    {
        public int schema { get; set; }
        public string sha256 { get; set; }
        public long size { get; set; }
        public string url { get; set; }
    }

    /// <summary>
    /// One item of ChangelogFile.entries: a date and tag kept as strings, a title, and a list of
    /// item strings.
    /// </summary>
    public sealed class ChangelogEntry
    {
        public string date { get; set; }
        public string tag { get; set; }
        public string title { get; set; }
        public List<string> items { get; set; }
    }

    public sealed class ChangelogFile
    {
        public int schema { get; set; }
        public List<ChangelogEntry> entries { get; set; }
    }
}
