using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DaldaRia
{

// A single-line text entry box drawn entirely by hand. The rounded border turns red
// while the field is flagged invalid, and an optional icon sits at its leading edge.
//
// Selection, the caret, Ctrl+A/C/X/V and word jumps, Backspace and Delete are all done
// here rather than leant on a TextBox. `IsInputKey` keeps Return and the navigation
// keys from being spent on the focus order.
internal sealed class TextField : Surface, IEntry
{
	public TextField()
	{
		SetStyle(ControlStyles.Selectable, true);
		TabStop = true;
		// The entry is painted in place of its text, caret, selection and focus frame,
		// so it speaks with its own voice rather than the platform's.
		SetStyle(ControlStyles.UseTextForAccessibility, false);
		AccessibleRole = AccessibleRole.Text;
		Cursor = Cursors.IBeam;
		Size = new Size(320, 40);

		blink.Tick += delegate { caretOn = !caretOn; Invalidate(); };
		Disposed += delegate { blink.Dispose(); };
	}

	// <summary>Fires when Enter is pressed in the field.</summary>
	public event EventHandler Submit;

	public override string Text
	{
		get { return text; }
		set { SetText(value ?? "", true); }
	}

	public bool Password
	{
		get { return password; }
		// Bullets and letters differ in width, so the scroll is rechecked.
		set { password = value; ImeMode = value ? ImeMode.Disable : ImeMode.NoControl; Reveal(); Invalidate(); }
	}

	public bool Invalid
	{
		get { return invalid; }
		set { invalid = value; Invalidate(); }
	}

	public int MaxLength
	{
		get { return maximum; }
		// Negative limits become 0. Shrinking below the current length truncates the text and
		// raises TextChanged.
		set { maximum = Math.Max(0, value); if (text.Length > maximum) SetText(text.Substring(0, maximum), true); }
	}

	public string Placeholder
	{
		get { return placeholder; }
		// The placeholder becomes the accessible name only when no name has been set.
		set { placeholder = value ?? ""; if (string.IsNullOrEmpty(AccessibleName)) AccessibleName = placeholder; Invalidate(); }
	}

	public bool HasSelection { get { return caret != anchor; } }

	// <summary>The icon drawn at the leading edge, if any. Assigning redraws.</summary>
	public Icon? Glyph
	{
		get { return glyph; }
		// Adding or removing the icon moves Lead and narrows or widens the strip, so the scroll is
		// rechecked.
		set { glyph = value; Reveal(); Invalidate(); }
	}

	bool IEntry.Secret { get { return password; } }

	public void Clear() { SetText("", true); }

	public void SelectAll()
	{
		anchor = 0; caret = text.Length;
		Invalidate();
	}

	readonly Timer blink = new Timer { Interval = 530 };
	string text = "";
	int caret, anchor;
	int scroll;
	int maximum = 256;
	bool password, caretOn = true, dragging, invalid;
	string placeholder = "";
	Icon? glyph;

	// The centred icon column ahead of the text: its own size and the padding beside it.
	const int Inset = 12, IconBox = 18;

	// Drawn in place of each character of a password: U+2022, BULLET.
	const char Mask = '\u2022';

	/// <summary>
	/// With an icon the text starts at 12 + 18 + 10 = 40 pixels, otherwise at 12.
	/// </summary>
	int Lead { get { return glyph.HasValue ? Inset + IconBox + 10 : Inset; } }

	void SetText(string value, bool raise)
	{
		if (value.Length > maximum) value = value.Substring(0, maximum);
		bool changed = value != text;
		text = value;
		// A new value puts the caret at its end and scrolls back to the start before Reveal
		// recomputes.
		caret = anchor = text.Length;
		scroll = 0;
		Reveal();
		Invalidate();
		if (changed && raise) OnTextChanged(EventArgs.Empty);
	}

	// What the field draws in place of the typed text.
	string Shown { get { return password ? new string(Mask, text.Length) : text; } }

	int Start { get { return Math.Min(caret, anchor); } }
	int End { get { return Math.Max(caret, anchor); } }

	static Font Face { get { return Ui.Sans(14f); } }

	// Typed or pasted text replaces the selection and is clipped to `maximum`. Control
	// characters are dropped, so pasted line breaks never reach a single-line box.
	void Insert(string value)
	{
		var clean = new System.Text.StringBuilder();
		foreach (char c in value) if (!char.IsControl(c)) clean.Append(c);

		// Room left for new text counts the selection as freed, since it gets replaced. With
		// maximum 256, 250 characters held and 4 selected, space is 10.
		int space = maximum - (this.text.Length - (End - Start));
		string add = clean.ToString();
		if (add.Length > space) add = space > 0 ? add.Substring(0, space) : "";
		// With a selection, an empty insert still goes ahead and deletes it. This covers a paste
		// of only control characters, or typing into a full field.
		if (add.Length == 0 && !HasSelection) return;

		// Start and End derive from caret and anchor, so the new text must be built before those
		// move.
		string next = this.text.Substring(0, Start) + add + this.text.Substring(End);
		int collapse = Start + add.Length;
		this.text = next;
		caret = anchor = collapse;
		AfterEdit();
	}

	void DeleteRange(int from, int to)
	{
		from = Math.Max(0, from); to = Math.Min(text.Length, to);
		if (to <= from) return;
		text = text.Substring(0, from) + text.Substring(to);
		caret = anchor = from;
		AfterEdit();
	}

	// Any change to the text clears the red border.
	protected override void OnTextChanged(EventArgs e)
	{
		// Only a real change clears the flag. Assigning the same text leaves the red border on.
		if (invalid) { invalid = false; Invalidate(); }
		base.OnTextChanged(e);
	}

	void AfterEdit()
	{
		Reveal();
		Restart();
		Invalidate();
		OnTextChanged(EventArgs.Empty);
	}

	void Go(int position, bool extend)
	{
		caret = Math.Max(0, Math.Min(text.Length, position));
		if (!extend) anchor = caret;
		Reveal();
		Restart();
		Invalidate();
	}

	// Keeps the caret inside the visible strip.
	void Reveal()
	{
		// The one pixel kept back holds the caret at the strip's right edge. At width 320 with no
		// icon, room is 320 - 12 - 12 - 1 = 295.
		int room = Math.Max(1, Width - Lead - Inset - 1);
		// Positions are measured on the masked string, as painting and hit-testing are, so all
		// three agree in password mode.
		int at = Ui.Measure(Shown.Substring(0, caret), Face);
		if (at - scroll > room) scroll = at - room;
		if (at - scroll < 0) scroll = at;
		if (scroll < 0) scroll = 0;
	}

	void Restart()
	{
		caretOn = true;
		// Stop then Start restarts the interval, so the caret stays solid for a full period after
		// each edit or move.
		if (Focused) { blink.Stop(); blink.Start(); }
	}

	// The caret position nearest an x coordinate.
	int IndexAt(int x)
	{
		string shown = Shown;
		int target = x - Lead + scroll, best = 0, gap = int.MaxValue;
		for (int i = 0; i <= shown.Length; i++)
		{
			int d = Math.Abs(Ui.Measure(shown.Substring(0, i), Face) - target);
			if (d < gap) { best = i; gap = d; }
		}
		return best;
	}

	protected override bool IsInputKey(Keys keyData)
	{
		switch (keyData & Keys.KeyCode)
		{
			case Keys.Return: case Keys.Left: case Keys.Right:
			case Keys.Home: case Keys.End: case Keys.Delete:
				return true;
		}
		return base.IsInputKey(keyData);
	}

	protected override void OnKeyDown(KeyEventArgs e)
	{
		bool ctrl = e.Control, shift = e.Shift;
		bool combo = e.Control && !e.Alt; // AltGr is Ctrl+Alt: not a shortcut
		switch (e.KeyCode)
		{
			case Keys.Back:
				// At either end the range runs out of the text. DeleteRange clamps it to nothing
				// and returns without an edit.
				if (HasSelection) DeleteRange(Start, End); else DeleteRange(caret - 1, caret);
				e.Handled = e.SuppressKeyPress = true;
				break;
			case Keys.Delete:
				if (HasSelection) DeleteRange(Start, End); else DeleteRange(caret, caret + 1);
				e.Handled = true;
				break;
			case Keys.Left:
				// Without Shift, an arrow first collapses a selection to its near end rather than
				// stepping past it.
				Go(ctrl ? WordBefore() : (HasSelection && !shift ? Start : caret - 1), shift);
				e.Handled = true;
				break;
			case Keys.Right:
				Go(ctrl ? WordAfter() : (HasSelection && !shift ? End : caret + 1), shift);
				e.Handled = true;
				break;
			case Keys.Home:
				Go(0, shift);
				e.Handled = true;
				break;
			case Keys.End:
				Go(text.Length, shift);
				e.Handled = true;
				break;
			case Keys.A:
				if (combo) { SelectAll(); e.Handled = e.SuppressKeyPress = true; }
				break;
			case Keys.C:
				// A password copied out would hand the secret to the clipboard.
				if (combo) { if (!password && HasSelection) CopySelection(); e.Handled = e.SuppressKeyPress = true; }
				break;
			case Keys.X:
				// In password mode Cut neither copies nor deletes, but the keystroke is still
				// consumed.
				if (combo) { if (!password && HasSelection) { CopySelection(); DeleteRange(Start, End); } e.Handled = e.SuppressKeyPress = true; }
				break;
			case Keys.V:
				if (combo) { Paste(); e.Handled = e.SuppressKeyPress = true; }
				break;
			case Keys.Return:
				// Enter submits the field; the key is consumed here.
				e.Handled = e.SuppressKeyPress = true;
				// Submit fires after the key is consumed. A handler that changes the text sees the
				// field as Enter left it.
				if (Submit != null) Submit(this, EventArgs.Empty);
				break;
		}
		// Base handlers run last, so KeyDown subscribers see the Handled flags already set.
		base.OnKeyDown(e);
	}

	protected override void OnKeyPress(KeyPressEventArgs e)
	{
		// Control characters are dropped here; Backspace, Enter and the Ctrl shortcuts are handled
		// in OnKeyDown.
		if (!char.IsControl(e.KeyChar)) { Insert(e.KeyChar.ToString()); e.Handled = true; }
		base.OnKeyPress(e);
	}

	// A locked or unavailable clipboard is ignored.
	void CopySelection()
	{
		try { Clipboard.SetText(text.Substring(Start, End - Start)); }
		catch (Exception) { }
	}

	void Paste()
	{
		try { if (Clipboard.ContainsText()) Insert(Clipboard.GetText()); }
		catch (Exception) { }
	}

	// Ctrl+Left and Ctrl+Right: skip the blanks, then the word.
	int WordBefore()
	{
		// Only a space counts as a blank. Tabs and line breaks never get in, because control
		// characters are stripped. From "ab  cd|", Ctrl+Left lands before "c".
		int i = caret;
		while (i > 0 && text[i - 1] == ' ') i--;
		while (i > 0 && text[i - 1] != ' ') i--;
		return i;
	}

	int WordAfter()
	{
		int i = caret;
		while (i < text.Length && text[i] == ' ') i++;
		while (i < text.Length && text[i] != ' ') i++;
		return i;
	}

	protected override void OnMouseDown(MouseEventArgs e)
	{
		if (e.Button == MouseButtons.Left)
		{
			Focus();
			Go(IndexAt(e.X), (ModifierKeys & Keys.Shift) == Keys.Shift);
			dragging = true;
		}
		base.OnMouseDown(e);
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		// The anchor stays where the press left it, so dragging extends from there.
		if (dragging) Go(IndexAt(e.X), true);
		base.OnMouseMove(e);
	}

	protected override void OnMouseUp(MouseEventArgs e)
	{
		dragging = false;
		base.OnMouseUp(e);
	}

	protected override void OnMouseDoubleClick(MouseEventArgs e)
	{
		SelectAll();
		base.OnMouseDoubleClick(e);
	}

	protected override void OnGotFocus(EventArgs e)
	{
		caretOn = true;
		blink.Start();
		Invalidate();
		base.OnGotFocus(e);
	}

	protected override void OnLostFocus(EventArgs e)
	{
		blink.Stop();
		dragging = false;
		// A selection does not survive losing focus.
		anchor = caret;
		Invalidate();
		base.OnLostFocus(e);
	}

	protected override void OnEnabledChanged(EventArgs e)
	{
		Cursor = Enabled ? Cursors.IBeam : Cursors.Default;
		Invalidate();
		base.OnEnabledChanged(e);
	}

	protected override void OnSizeChanged(EventArgs e)
	{
		Reveal();
		base.OnSizeChanged(e);
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		Graphics g = e.Graphics;
		g.SmoothingMode = SmoothingMode.AntiAlias;

		Ui.Fill(g, ClientRectangle, 7f, Ui.Raised);
		Ui.Frame(g, ClientRectangle, 7f, invalid ? Ui.Red : Focused ? Ui.Accent : Ui.Outline);

		if (glyph != null)
			Icons.Draw(g, glyph.Value, new RectangleF(Inset, (Height - IconBox) / 2f, IconBox, IconBox), invalid ? Ui.Red : Focused ? Ui.Accent : Ui.Faint);

		Font face = Face;
		int mid = Height / 2, cell = Ui.Cell(face), left = Lead;
		// The clip's the content area, not Width: the caret can sit at the strip's very
		// edge, and a clip that runs flush with the border cuts it clean away.
		Rectangle strip = new Rectangle(left, 0, Math.Max(1, Width - left - Inset), Height);

		GraphicsState saved = g.Save();
		g.SetClip(strip);

		string shown = Shown;
		if (text.Length == 0)
		{
			if (placeholder.Length > 0) Ui.Middle(g, placeholder, face, Ui.Muted, left, mid);
		}
		else
		{
			if (HasSelection)
			{
				int a = Ui.Measure(shown.Substring(0, Start), face) - scroll;
				int b = Ui.Measure(shown.Substring(0, End), face) - scroll;
				using (SolidBrush band = new SolidBrush(Color.FromArgb(90, Ui.Accent)))
					g.FillRectangle(band, left + a, mid - cell / 2, Math.Max(1, b - a), cell);
			}
			Ui.Middle(g, shown, face, Enabled ? Ui.Text : Ui.Faint, left - scroll, mid);
		}

		// The caret is hidden while a selection is showing.
		if (Focused && caretOn && !HasSelection)
		{
			int x = left + Ui.Measure(shown.Substring(0, caret), face) - scroll;
			using (SolidBrush line = new SolidBrush(Ui.Text)) g.FillRectangle(line, x, mid - cell / 2, 1, cell);
		}
		g.Restore(saved);
	}
}

}
