/*
 * Draws a character's summary sheet: four number tiles, a badge panel and a trail panel side by
 * side, and a six-slot team gallery, all placed from fixed pixel constants and the control's
 * current width. Show stores the detail and, for a detail object it has not seen before, asks
 * Stage and Art for the creature, badge and empty-team images ahead of painting. OnPaint draws the
 * tiles and then the badge, trail and team panels in that order, and paints grey placeholder
 * shapes while no detail is set. OnMouseMove hit-tests with the same BadgeBox and MedalBox
 * geometry that painting uses, so the two stay aligned only while they share those helpers.
 */
namespace DaldaRia {
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

/// <summary>The resumo tab of the ficha: four status tiles over the two-up Insígnias/Trilha
/// do treinador panels and the team gallery below them.</summary>
sealed class SheetSummary : Surface {

    /// <summary>
    /// Vertical layout in pixels from the top of the control: tiles run from 0 to 64, the two
    /// panels from 78 to 178, and the team panel from 192 to 404.
    /// </summary>
    const int TileHeight = 64;
    const int PanelsTop = 78;
    const int PanelsHeight = 100;
    const int TeamTop = 192;
    const int TeamHeight = 212;
    /// <summary>
    /// Edge sizes of a badge image and of a trail medal circle.
    /// </summary>
    const int Badge = 30;
    const int Medal = 32;
    /// <summary>
    /// SlotTop is measured from TeamTop, while ArtTop and the art heights are measured from the top
    /// of each slot box.
    /// </summary>
    const int SlotTop = 36;
    const int SlotHeight = 160;
    const int SlotGap = 10;
    const int ArtTop = 18;
    const int ArtHeight = 64;
    /// <summary>
    /// A fainted slot gets a shorter art area so the "desmaiado" pill fits between the art and the
    /// species line.
    /// </summary>
    const int FaintedArt = 46;
    /// <summary>The edge of the empty-team art square.</summary>
    const int NoTeamPicture = 128;

    /// <summary>The line shown in place of the team when no slot is occupied.</summary>
    public const string NoTeam = "Nenhum Pokémon no time";

    /// <summary>The no-team prompt: the team shows up once the character saves the game
    /// carrying Pokémon.</summary>
    public const string NoTeamText =
        "O time aparece aqui quando o personagem salvar o jogo com Pokémon.";

    /// <summary>
    /// Denominator shown in both Pokédex tiles.
    /// </summary>
    const int DexTotal = 251;

    readonly ToolTip tip = new ToolTip();
    readonly SpriteRepaint repaint;
    /// <summary>
    /// detail is what gets painted, while prepared is the last detail whose art was requested; they
    /// are compared by reference, so showing the same object again requests nothing.
    /// </summary>
    CharacterDetail detail;
    CharacterDetail prepared;
    /// <summary>
    /// Last text given to the tooltip; it starts empty, which matches no hover.
    /// </summary>
    string tipShown = "";

    /// <summary>
    /// Per-slot results that PaintSlot rewrites on every paint: art area, drawn sprite bounds, pill
    /// bounds, and whether a ball or silhouette was drawn.
    /// </summary>
    readonly bool[] slotSilhouettes = new bool[6];
    readonly bool[] slotBalls = new bool[6];
    readonly Rectangle[] slotArt = new Rectangle[6];
    readonly Rectangle[] slotDrawn = new Rectangle[6];
    readonly Rectangle[] slotPill = new Rectangle[6];

    /// <summary>
    /// Indexed in step with the array that TileValues returns.
    /// </summary>
    public static string[] TileLabels = {
        "VISTOS NA POKÉDEX", "ESPÉCIES CAPTURADAS", "CAPTURAS", "INSÍGNIAS" };

    public SheetSummary() {
        repaint = new SpriteRepaint(this, () => Invalidate());
        // The tooltip is released together with the control.
        Disposed += (s, e) => tip.Dispose();
    }

    /// <summary>
    /// A null detail is stored as well, which switches painting to placeholders.
    /// </summary>
    public void Show(CharacterDetail shown, CharacterInfo info) {
        detail = shown;
        if (detail != null && !ReferenceEquals(detail, prepared)) {
            prepared = detail;
            foreach (var slot in detail.Team)
                if (slot != null) Stage.RequestCreature(slot.Looktype);
            foreach (var badge in detail.Badges)
                Art.Get(BadgeImage(badge), new Size(Badge, Badge));
            Art.Get("vazio_time", new Size(NoTeamPicture, NoTeamPicture));
        }
        Invalidate();
    }

    /// <summary>
    /// Builds an art path from the badge key and its state, e.g. key "x" earned gives
    /// "insignias/x_badge_on".
    /// </summary>
    static string BadgeImage(BadgeInfo badge) =>
        "insignias/" + badge.Key + "_badge_" + (badge.Earned ? "on" : "off");

    /// <summary>
    /// Each panel gets half of the width left after a 12 px gutter, e.g. Width 800 gives 394, and
    /// the trail panel then starts at x 406 with width 394.
    /// </summary>
    int Half { get => (Width - 12) / 2; }
    Rectangle BadgesPanel { get => new Rectangle(0, PanelsTop, Half, PanelsHeight); }
    Rectangle TrailPanel { get => new Rectangle(Half + 12, PanelsTop, Width - Half - 12, PanelsHeight); }

    Rectangle BadgeBox(int index) {
        Rectangle panel = BadgesPanel;
        // Spreads eight badges between 18 px margins with at least 4 px between them; with a 394
        // px panel the gap is (394-36-240)/7 = 16, so badge i sits at x 18+i*46.
        int gap = Math.Max(4, (panel.Width - 18 * 2 - Badge * 8) / 7);
        return new Rectangle(panel.X + 18 + index * (Badge + gap), panel.Y + 46, Badge, Badge);
    }

    RectangleF MedalBox(int index, int chapters) {
        Rectangle panel = TrailPanel;
        // Steps is at least 1, and with a single chapter the gap is 0; with 6 chapters on a 394 px
        // panel the gap is (394-36-192)/5 = 33.2, so medal i sits at x 424+i*65.2.
        int steps = Math.Max(1, chapters);
        float gap = steps > 1 ? Math.Max(6f, (panel.Width - 18 * 2 - steps * Medal) / (float)(steps - 1)) : 0f;
        return new RectangleF(panel.X + 18 + index * (Medal + gap), panel.Y + 45f, Medal, Medal);
    }

    Rectangle SlotBox(int index) {
        // Six equal columns with 20 px side margins and 10 px gaps; Width 800 gives (800-40-50)/6
        // = 118, so slot i starts at x 20+i*128.
        int width = (Width - 20 * 2 - SlotGap * 5) / 6;
        return new Rectangle(
            20 + index * (width + SlotGap),
            TeamTop + SlotTop,
            width,
            SlotHeight);
    }

    /// <summary>The four tile readings, in display order — labels stay with Paint.</summary>
    public static string[] TileValues(CharacterDetail detail) {
        // A null Seen or Species becomes "Sem registro", which OnPaint recognises to draw it
        // faintly. The badge total is at least 8, so 3 earned out of 8 badges reads "3 de 8", and
        // 10 badges would read "3 de 10".
        int earned = detail.Badges.Count(item => item.Earned);
        return new[] {
            detail.Pokedex.Seen is int seen ? seen + " de " + DexTotal : "Sem registro",
            detail.Pokedex.Species is int species ? species + " de " + DexTotal : "Sem registro",
            Format.Whole(detail.Pokedex.Catches),
            earned + " de " + Math.Max(8, detail.Badges.Count)
        };
    }

    /// <summary>A badge's name and what it says about the player, for its hover tooltip.</summary>
    public static string BadgeTip(BadgeInfo badge) {
        // A date or best time of zero or less is left out of the text.
        if (!badge.Earned) return badge.Name + ": ainda não conquistada";
        string words = badge.Name + ": conquistada";
        if (badge.EarnedAt > 0L) words += " em " + Format.Created(badge.EarnedAt);
        if (badge.BestMs > 0L) words += ", melhor tempo " + Format.Duration(badge.BestMs);
        return words;
    }

    /// <summary>A trail chapter's completion date, for its hover tooltip.</summary>
    public static string MedalTip(TrailInfo trail, int index) {
        // Index is the 1-based chapter number, and a chapter counts as done only if some medal
        // carries that index; an empty title is omitted.
        TrailMedal medal = trail.Medals.FirstOrDefault(item => item.Index == index);
        if (medal == null) return "Capítulo " + index + ": ainda não concluído";
        string words = "Capítulo " + index + (medal.Title.Length > 0 ? ", " + medal.Title : "") + ": concluído";
        return medal.At > 0L ? words + " em " + Format.Created(medal.At) : words;
    }

    /// <summary>The species line of a slot.</summary>
    static string SpeciesText(TeamSlot slot) {
        // A null or empty species falls back to the generic word.
        if (!string.IsNullOrEmpty(slot.Species)) return slot.Species;
        return "Pokémon";
    }

    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e);
        string text = "";
        if (detail != null) {
            // Only the first eight badges are tested, matching what PaintBadges draws.
            for (int i = 0; i < detail.Badges.Count && i < 8; i++)
                if (BadgeBox(i).Contains(e.Location)) { text = BadgeTip(detail.Badges[i]); break; }
            // Medals are tested only while no badge was hit; i+1 is passed because chapters are
            // numbered from 1.
            for (int i = 0; text.Length == 0 && i < detail.Trail.Chapters; i++)
                if (MedalBox(i, detail.Trail.Chapters).Contains(e.Location)) text = MedalTip(detail.Trail, i + 1);
        }
        // The tooltip is reset only when the text changes, so moving inside one box does not
        // restart it; an empty text clears it.
        if (text == tipShown) return;
        tipShown = text;
        tip.SetToolTip(this, text);
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Four tiles share the width with three 10 px gaps, e.g. Width 800 gives tiles 192 px
        // wide.
        int width = (Width - SlotGap * 3) / 4;
        string[] values = detail == null ? null : TileValues(detail);
        for (int i = 0; i < 4; i++) {
            Rectangle tile = new Rectangle(i * (width + SlotGap), 0, width, TileHeight);
            Ui.Fill(g, tile, 12f, Ui.Raised);
            Ui.Frame(g, tile, 12f, Ui.Border);
            Font label = Ui.Mono(10f);
            Ui.Tracked(g, TileLabels[i], label, Ui.Muted, tile.X + 16, tile.Y + 19 - Ui.Cell(label) / 2, 1);
            // Without a detail, a bar stands in for the value.
            if (values == null) { Ui.Fill(g, new RectangleF(tile.X + 16, tile.Y + 36, width * 0.45f, 12f), 6f, Ui.Track); continue; }
            // Compares against the exact placeholder text that TileValues produces.
            bool empty = values[i] == "Sem registro";
            Font value = empty ? Ui.Sans(14f) : Ui.Semibold(17f);
            Ui.Draw(
                g,
                values[i],
                value,
                empty ? Ui.Faint : Ui.Text,
                new Rectangle(tile.X + 16, tile.Y + 42 - Ui.Cell(value) / 2, tile.Width - 26, Ui.Cell(value)),
                TextFormatFlags.EndEllipsis);
        }
        PaintBadges(g);
        PaintTrail(g);
        PaintTeam(g);
    }

    void PaintBadges(Graphics g) {
        Rectangle panel = BadgesPanel;
        Ui.Fill(g, panel, 14f, Ui.Raised);
        Ui.Frame(g, panel, 14f, Ui.Border);
        Font label = Ui.Mono(10.5f);
        // Tracked returns the x where the label ends, which places the count 8 px after it.
        int end = Ui.Tracked(g, "INSÍGNIAS DE KANTO", label, Ui.Muted, panel.X + 18, panel.Y + 22 - Ui.Cell(label) / 2, 1);
        if (detail == null) {
            for (int i = 0; i < 8; i++) Ui.Fill(g, BadgeBox(i), 7f, Ui.Track);
            return;
        }
        // Repeats the earned-of-at-least-8 count used by the badge tile.
        Ui.Middle(g, "·  " + detail.Badges.Count(item => item.Earned) + " de " + Math.Max(8, detail.Badges.Count), label, Ui.Faint, end + 8, panel.Y + 22);
        for (int i = 0; i < detail.Badges.Count && i < 8; i++) {
            Rectangle box = BadgeBox(i);
            BadgeInfo badge = detail.Badges[i];
            // The glow is drawn before the image so the badge stays on top of it.
            if (badge.Earned) Stage.Glow(g, RectangleF.Inflate(box, 8f, 8f), Ui.Accent, 64);
            g.DrawImage(Art.Get(BadgeImage(badge), new Size(Badge, Badge)), box);
        }
    }

    void PaintTrail(Graphics g) {
        Rectangle panel = TrailPanel;
        Ui.Fill(g, panel, 14f, Ui.Raised);
        Ui.Frame(g, panel, 14f, Ui.Border);
        Font label = Ui.Mono(10.5f);
        int end = Ui.Tracked(g, "TRILHA DO TREINADOR", label, Ui.Muted, panel.X + 18, panel.Y + 22 - Ui.Cell(label) / 2, 1);
        // Six placeholder circles are drawn when no detail is set.
        int steps = detail == null ? 6 : detail.Trail.Chapters;
        if (detail == null) { for (int i = 0; i < 6; i++) using (var brush = new SolidBrush(Ui.Track)) g.FillEllipse(brush, MedalBox(i, 6)); return; }
        // A trail with zero chapters shows the placeholder line in place of medals.
        if (steps == 0) {
            Ui.Middle(g, "Sem registro", Ui.Sans(13f), Ui.Faint, panel.X + 18, panel.Y + 61);
            return;
        }
        // The count is the number of medal entries, not the number of chapter indices matched
        // below.
        Ui.Middle(g, "·  " + detail.Trail.Medals.Count + " de " + steps, label, Ui.Faint, end + 8, panel.Y + 22);
        Font number = Ui.Semibold(13f);
        for (int i = 0; i < steps; i++) {
            RectangleF box = MedalBox(i, steps);
            // Chapter i+1 counts as earned if any medal has that index.
            bool earned = detail.Trail.Medals.Any(item => item.Index == i + 1);
            if (earned) Stage.Glow(g, RectangleF.Inflate(box, 8f, 8f), Ui.Accent, 56);
            using (var brush = new SolidBrush(earned ? Ui.Accent : Ui.Track))
                g.FillEllipse(brush, box);
            using (var pen = new Pen(earned ? Ui.AccentPressed : Ui.Outline))
                g.DrawEllipse(pen, box);
            string glyph = (i + 1).ToString();
            // Centres the number horizontally from its measured width and vertically at the
            // circle's middle.
            Ui.Middle(g, glyph, number, earned ? Ui.AccentInk : Ui.Off, (int)Math.Round(box.X + (box.Width - Ui.Measure(glyph, number)) / 2), (int)Math.Round(box.Y + box.Height / 2f));
        }
    }

    void PaintTeam(Graphics g) {
        Rectangle panel = new Rectangle(0, TeamTop, Width, TeamHeight);
        Ui.Fill(g, panel, 14f, Ui.Raised);
        Ui.Frame(g, panel, 14f, Ui.Border);
        Font label = Ui.Mono(10.5f);
        int header = TeamTop + 20;
        Icons.Pokeball(g, new RectangleF(20f, header - 7, 14f, 14f), 0f);
        int end = Ui.Tracked(g, "TIME", label, Ui.Muted, 42, header - Ui.Cell(label) / 2, 1);
        if (detail == null) {
            for (int i = 0; i < 6; i++) Ui.Fill(g, SlotBox(i), 10f, Ui.Track);
            return;
        }
        // Only non-null entries count as occupied.
        int occupied = detail.Team.Count(slot => slot != null);
        if (occupied == 0) {
            // These coordinates are absolute: the picture sits 48 px below TeamTop, and the text
            // lines sit at y 288 and 318.
            Rectangle picture = new Rectangle(28, 240,
                NoTeamPicture, NoTeamPicture);
            g.DrawImage(Art.Get("vazio_time", picture.Size), picture);
            // Text starts 28 px right of the picture, i.e. at x 184.
            int text = picture.Right + 28;
            // A right margin of 32 px is kept for the wrapped text.
            int wrap = Width - 32 - text;
            Font line = Ui.Display(19f);
            Font hint = Ui.Sans(13.5f);
            Ui.Draw(g, NoTeam, line, Ui.Text, new Rectangle(text, 288 - Ui.Cell(line) / 2, wrap, Ui.Cell(line)), TextFormatFlags.EndEllipsis);
            Ui.Draw(g, NoTeamText, hint, Ui.Body, new Rectangle(text, 318 - Ui.Cell(hint) / 2, wrap, Ui.Cell(hint)), TextFormatFlags.EndEllipsis);
            return;
        }
        Ui.Middle(g, "·  " + occupied + " de 6", label, Ui.Faint, end + 8, header);
        // Always paints six slots; positions past the end of Team are drawn as empty.
        for (int i = 0; i < 6; i++) PaintSlot(g, i, SlotBox(i), i < detail.Team.Length ? detail.Team[i] : null);
    }

    void PaintSlot(Graphics g, int index, Rectangle box, TeamSlot slot) {
        // Clears this slot's recorded state so nothing from an earlier paint survives.
        slotArt[index] = slotDrawn[index] = slotPill[index] = Rectangle.Empty;
        slotBalls[index] = slotSilhouettes[index] = false;
        if (slot == null) {
            // The half-pixel inset keeps the 1 px dashed outline inside the box.
            using (var empty = Ui.Rounded(new RectangleF(box.X + .5f, box.Y + .5f, box.Width - 1f, box.Height - 1f), 10f))
            using (var pen = new Pen(Ui.Outline) { DashStyle = DashStyle.Dash })
                g.DrawPath(pen, empty);
            Icons.PokeballOutline(g, new RectangleF(box.X + box.Width / 2f - 15f, box.Y + box.Height / 2f - 15f, 30f, 30f), Ui.Ring, 2f);
            return;
        }

        // Nullable flags count as set only when they are explicitly true.
        bool shiny = slot.Shiny == true;
        bool fainted = slot.Fainted == true;
        Ui.Fill(g, box, 10f, Ui.Track);
        Rectangle art = new Rectangle(box.X + 8, box.Y + ArtTop, box.Width - 16, fainted ? FaintedArt : ArtHeight);
        slotArt[index] = art;
        // Shiny slots get an accent glow at alpha 60, others a faint text-coloured one at 16;
        // fainted slots get none.
        if (!fainted) Stage.Glow(g, new RectangleF(art.X, art.Y + 4, art.Width, art.Height + 4), shiny ? Ui.Accent : Ui.Text, shiny ? 60 : 16);
        // Stage.Creature reports whether it drew a silhouette and outputs the bounds it drew into.
        if (slot.Looktype > 0)
            slotSilhouettes[index] = Stage.Creature(g, slot.Looktype, art, fainted, out slotDrawn[index]);
        // A ball is added when there is no looktype or only a silhouette was drawn; its size is
        // min(36, art height - 4), which is 36 for both the 64 and 46 px art areas.
        if (slot.Looktype <= 0 || slotSilhouettes[index]) {
            float size = Math.Min(36, art.Height - 4);
            Stage.Ball(g, new RectangleF(box.X + box.Width / 2f - size / 2, art.Bottom - size - 4, size, size), Ui.Track);
            slotBalls[index] = true;
        }
        // The border is drawn after the fill and art so it stays on top.
        Ui.Frame(g, box, 10f, shiny ? Ui.Mix(Ui.Accent, Ui.Track, .55f) : Ui.Outline);

        const int star = 9;
        // Star icons appear only when Stars has a value: five cells 10 px apart, with the first
        // "stars" of them filled.
        if (slot.Stars is int stars)
            for (int i = 0; i < 5; i++)
                Icons.Star(g, new RectangleF(box.X + 7 + i * 10, box.Y + 6, star, star), i < stars ? Ui.Accent : Ui.Ring);
        if (shiny) Icons.Draw(g, Icon.Sparkle, new RectangleF(box.Right - 22, box.Y + 4, 16, 16), Ui.Accent);
        if (fainted) {
            Font tag = Ui.Semibold(11.5f);
            // The pill is the text width plus 8 px padding on each side, placed 3 px below the
            // art.
            int pill = Ui.Measure("desmaiado", tag) + 16;
            Rectangle bubble = new Rectangle(box.X + (box.Width - pill) / 2, art.Bottom + 3, pill, 18);
            slotPill[index] = bubble;
            Ui.Fill(g, bubble, 9f, Ui.Mix(Ui.RedFill, Ui.Track, .35f));
            Ui.Middle(g, "desmaiado", tag, Ui.Text, bubble.X + 8, bubble.Y + bubble.Height / 2);
        }
        const int artEnd = 100;
        const int line = 18;
        // The species line sits 100 px below the slot top, and level and nickname each add 18 px
        // only when present.
        int middle = box.Y + artEnd;
        Centered(g, SpeciesText(slot), Ui.Semibold(13f), fainted ? Ui.Soft : Ui.Text, box, middle);
        if (slot.Level is int level) { middle += line; Centered(g, "Nível " + level, Ui.Mono(11f), Ui.Faint, box, middle); }
        if (!string.IsNullOrEmpty(slot.Nick)) { middle += line; Centered(g, "“" + slot.Nick + "”", Ui.Sans(12f), Ui.Muted, box, middle); }
    }

    /// <summary>
    /// Centres the text within the slot minus a 6 px inset on each side.
    /// </summary>
    static void Centered(Graphics g, string text, Font font, Color color, Rectangle box, int middle) {
        Ui.CenteredLine(g, text, font, color, box.X + 6, box.Width - 12, middle);
    }
}
}
