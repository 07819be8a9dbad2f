/*
 * Owner-drawn replacements for a button, a check box, a progress bar and a text field, each
 * filling its whole client area with Theme colours. Every control sets UserPaint,
 * AllPaintingInWmPaint and OptimizedDoubleBuffer, so Windows paints no background or border of its
 * own. Each state change (hover, enabled, text, focus, value) calls Invalidate, and OnPaint then
 * redraws from the current fields. FlatButton implements IButtonControl, so a form can use it as
 * its AcceptButton.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PelneTor
{
    /// <summary>
    /// Ersatz für Buttons/Checkboxen. Bei allen Standard-Steuerelementen malt
    /// Windows Hintergrund UND Rahmen selbst – das ergab bräunliche Ecken,
    /// dicke Kanten und weiße Flächen oben. Die hier zeichnen alles selbst.
    /// </summary>
    internal sealed class FlatButton : Control, IButtonControl
    {
        /// <summary>
        /// Selects the paint scheme in OnPaint: Main is orange, Field uses the input colours, and
        /// Close draws a cross instead of text.
        /// </summary>
        public enum Kind { Main, Field, Close }
        private readonly Kind kind;
        /// <summary>
        /// Set by mouse enter and leave and read only when painting, so each change must be
        /// followed by Invalidate.
        /// </summary>
        private bool hover;

        public DialogResult DialogResult { get; set; }

        public FlatButton(Kind kind)
        {
            this.kind = kind;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
            Font = kind == Kind.Main ? Theme.Ui(10f, FontStyle.Bold) : Theme.Ui(9.5f, FontStyle.Regular);
            // The close cross stays out of the Tab order, while the other kinds can take keyboard
            // focus.
            TabStop = kind != Kind.Close;
        }

        public void NotifyDefault(bool value) { }

        /// <summary>
        /// The form calls this when Enter triggers its AcceptButton. A disabled button ignores the
        /// call, so a disabled main button cannot be clicked by keyboard.
        /// </summary>
        public void PerformClick()
        {
            if (Enabled) OnClick(EventArgs.Empty);
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // With focus on the button, Space and Enter both click it.
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) PerformClick();
            base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Rectangle r = ClientRectangle;
            Color fill, ink;
            if (kind == Kind.Main)
            {
                // Priority is disabled, then hover, then normal, so a disabled button never shows
                // the hover colour.
                fill = !Enabled ? Theme.OrangeOff : hover ? Theme.OrangeHot : Theme.Orange;
                ink = Enabled ? Theme.Dark : Theme.Muted;
            }
            else if (kind == Kind.Field)
            {
                fill = hover && Enabled ? Theme.Line : Theme.Field;
                ink = Enabled ? Theme.Text : Theme.Muted;
            }
            else
            {
                // When not hovered, Close fills with its own BackColor, so the caller must set
                // that to the surface beneath it (MainForm uses Theme.Card).
                fill = hover ? Theme.Close : BackColor;
                ink = hover ? Color.White : Theme.Muted;
            }
            using (SolidBrush b = new SolidBrush(fill)) g.FillRectangle(b, r);
            // Der aktive Hauptknopf bekommt eine dunkle Unterkante.
            if (kind == Kind.Main && Enabled)
                using (SolidBrush shade = new SolidBrush(Color.FromArgb(60, 0, 0, 0)))
                    g.FillRectangle(shade, 0, r.Height - 3, r.Width, 3);
            if (kind == Kind.Close)
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (Pen p = new Pen(ink, 1.6f))
                {
                    // The cross is centred on cx for both axes, which fits a square button. For a
                    // 26-pixel button cx is 13, so the strokes run from (8.5, 8.5) to (17.5, 17.5)
                    // and from (17.5, 8.5) to (8.5, 17.5).
                    float cx = r.Width / 2f, o = 4.5f;
                    g.DrawLine(p, cx - o, cx - o, cx + o, cx + o);
                    g.DrawLine(p, cx + o, cx - o, cx - o, cx + o);
                }
                // Close paints no text and no focus rectangle.
                return;
            }
            TextRenderer.DrawText(g, Text, Font, r, ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            // Only Field buttons show an orange focus frame, and only when Windows asks for focus
            // cues.
            if (Focused && ShowFocusCues && kind == Kind.Field)
                using (Pen p = new Pen(Theme.Orange)) g.DrawRectangle(p, 0, 0, r.Width - 1, r.Height - 1);
        }
    }

    internal sealed class FlatCheck : Control
    {
        /// <summary>
        /// Starts out true, so every check box is ticked until the user clears it. The setter
        /// repaints immediately.
        /// </summary>
        public bool Checked { get { return isChecked; } set { isChecked = value; Invalidate(); } }
        private bool isChecked = true;
        private bool hover;

        public FlatCheck()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
            Font = Theme.Ui(9f, FontStyle.Regular);
        }

        /// <summary>
        /// The toggle only happens when enabled, but base.OnClick still raises Click in either
        /// case.
        /// </summary>
        protected override void OnClick(EventArgs e) { if (Enabled) Checked = !Checked; base.OnClick(e); }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Only Space toggles; Enter is left to the form's AcceptButton.
            if (e.KeyCode == Keys.Space) OnClick(EventArgs.Empty);
            base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (SolidBrush b = new SolidBrush(BackColor)) g.FillRectangle(b, ClientRectangle);
            // The 15-pixel box is centred vertically. In a 22-pixel control, top is (22 - 15) / 2
            // = 3.
            int box = 15, top = (Height - box) / 2;
            Rectangle r = new Rectangle(0, top, box, box);
            using (SolidBrush b = new SolidBrush(isChecked ? (Enabled ? Theme.Orange : Theme.OrangeOff) : Theme.Field))
                g.FillRectangle(b, r);
            // A border is drawn when unticked, or on hover, and it turns orange only if the
            // control is also enabled.
            if (!isChecked || hover)
                using (Pen p = new Pen(hover && Enabled ? Theme.Orange : Theme.Line)) g.DrawRectangle(p, 0, top, box - 1, box - 1);
            if (isChecked)
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (Pen p = new Pen(Theme.Dark, 2f))
                    g.DrawLines(p, new PointF[] { new PointF(3.5f, top + 7.5f), new PointF(6.5f, top + 10.5f), new PointF(11.5f, top + 4.5f) });
                g.SmoothingMode = SmoothingMode.None;
            }
            // Text starts 8 pixels right of the box and is cut with an ellipsis when it is too
            // long.
            TextRenderer.DrawText(g, Text, Font, new Rectangle(box + 8, 0, Width - box - 8, Height), Enabled ? Theme.Text : Theme.Muted, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }

    internal sealed class FlatBar : Control
    {
        private int value;
        /// <summary>
        /// Value is in thousandths and clamped to 0 through 1000. For example, 1200 becomes 1000
        /// and -5 becomes 0.
        /// </summary>
        public int Value { get { return value; } set { this.value = Math.Max(0, Math.Min(1000, value)); Invalidate(); } }

        public FlatBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            using (SolidBrush b = new SolidBrush(Theme.Field)) e.Graphics.FillRectangle(b, ClientRectangle);
            // Fill width is proportional to Value. A 372-pixel bar at Value 500 fills 372 * 500 /
            // 1000 = 186 pixels.
            int w = (int)((long)Width * value / 1000);
            if (w > 0) using (SolidBrush b = new SolidBrush(Theme.Orange)) e.Graphics.FillRectangle(b, 0, 0, w, Height);
        }
    }

    /// <summary>Eingabefeld als gemaltes Steuerelement: eine randlose TextBox auf
    /// dunkler Fläche mit einer Linie unten, die bei Fokus orange wird.</summary>
    internal sealed class FlatField : Panel
    {
        /// <summary>
        /// Public so that callers read and set the text, ReadOnly state and selection directly.
        /// </summary>
        public readonly TextBox Box = new TextBox();

        public FlatField()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Field;
            Box.BorderStyle = BorderStyle.None;
            Box.BackColor = Theme.Field;
            Box.ForeColor = Theme.Text;
            Box.Font = Theme.Ui(9.5f, FontStyle.Regular);
            Controls.Add(Box);
            // Focus changes repaint the panel, so the underline colour follows the TextBox's
            // focus.
            Box.GotFocus += delegate { Invalidate(); };
            Box.LostFocus += delegate { Invalidate(); };
            // A click on the panel's margin moves focus into the TextBox.
            Click += delegate { Box.Focus(); };
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // The TextBox is inset 10 pixels on each side and centred at its preferred height. For
            // example, in a 30-pixel field with a preferred height of 17, it sits at y = 6.
            Box.SetBounds(10, (Height - Box.PreferredHeight) / 2, Width - 20, Box.PreferredHeight);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            using (SolidBrush b = new SolidBrush(Theme.Field)) e.Graphics.FillRectangle(b, ClientRectangle);
            // The 2-pixel line along the bottom edge is the only visible border.
            using (SolidBrush b = new SolidBrush(Box.Focused ? Theme.Orange : Theme.Line))
                e.Graphics.FillRectangle(b, 0, Height - 2, Width, 2);
        }
    }
}
