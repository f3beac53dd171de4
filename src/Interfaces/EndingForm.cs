/*
 * Shows a borderless, always-on-top result dialog with a painted status icon, a bold title, a
 * message and a Close button in a footer band. Each constructor turns an EndingKind into an accent
 * and a badge colour through ApplyPalette. It then hands off to Build, for plain text with an
 * optional inline link, or to BuildRich, for bold and regular segments. Both builders measure the
 * text and size the window, capping its height at 500 pixels and letting the message scroll when
 * it overflows. They store the icon's top edge in _iconTop, which OnPaint reads when it draws the
 * frame, footer and vector glyph.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using FenlaLor.Services;

namespace FenlaLor.Interfaces
{
    public class EndingForm : Form
    {
        // design palette
        private static readonly Color SuccessAccent = Color.FromArgb(5, 150, 105);
        /// <summary>
        /// Each status kind has a strong accent used for the glyph and link text, and a pale badge
        /// colour used for the rounded chip behind the glyph.
        /// </summary>
        private static readonly Color SuccessBadge = Color.FromArgb(209, 250, 229);
        private static readonly Color ErrorAccent = Color.FromArgb(225, 29, 72);
        private static readonly Color ErrorBadge = Color.FromArgb(255, 228, 230);
        private static readonly Color WarnAccent = Color.FromArgb(217, 119, 6);
        private static readonly Color WarnBadge = Color.FromArgb(254, 243, 199);
        private static readonly Color InfoAccent = Color.FromArgb(37, 99, 235);
        private static readonly Color InfoBadge = Color.FromArgb(219, 234, 254);
        private static readonly Color FormBg = Color.White;
        private static readonly Color BorderCol = Color.FromArgb(226, 232, 240);
        private static readonly Color FooterBg = Color.FromArgb(248, 250, 252);
        private static readonly Color FooterLine = Color.FromArgb(226, 232, 240);
        private static readonly Color TitleFg = Color.FromArgb(15, 23, 42);
        private static readonly Color MsgFg = Color.FromArgb(100, 116, 139);
        private const int PadH = 28; // wider horizontal padding for wide, airy modal
        private const int PadV = 28;
        private const int IconSize = 46;
        private const int IconGap = 18;
        /// <summary>
        /// The footer band height also places the Close button: (62 - 30) / 2 leaves 16 pixels
        /// above and below the 30-pixel button.
        /// </summary>
        private const int FooterH = 62;
        private const int TitleMsgGap = 5; // compact: a title and its message read as one unit
        /// <summary>
        /// Caps the client height, and both builders also pass this value as the maximum width when
        /// they measure text for wrapping.
        /// </summary>
        private const int MaxFormHeight = 500;
        /// <summary>
        /// Attribute id sent to DwmSetWindowAttribute in OnHandleCreated, paired with DWMWCP_ROUND
        /// as its value.
        /// </summary>
        private const int DWMWA_CORNER = 33;
        private const int DWMWCP_ROUND = 2;
        private readonly EndingKind _kind; // status tone
        private readonly Color _accent; // icon + link color
        private readonly Color _badgeBg; // icon chip background
        /// <summary>
        /// Starts at PadV but is overwritten by Build or BuildRich before the first paint; OnPaint
        /// uses it as the top of both the badge and the glyph.
        /// </summary>
        private int _iconTop = PadV; // icon top, resolved per-layout
        /// <summary>
        /// Holds the cursor position, relative to the client area, at the moment the left button
        /// was pressed.
        /// </summary>
        private Point _drag; // borderless dialog: drag by clicking anywhere

        public EndingForm(string title, string message, bool isSuccess)
            : this(title, message, isSuccess ? EndingKind.Success : EndingKind.Error) { }

        // isSuccess maps onto the Success/Error kinds so existing call sites
        // compile unchanged; pass EndingKind directly for Warning/Info.
        public EndingForm(string title, string messageBefore, string linkText, string messageAfter, bool isSuccess, Action onLinkClick)
            : this(title, messageBefore, linkText, messageAfter, isSuccess ? EndingKind.Success : EndingKind.Error, onLinkClick) { }

        public EndingForm(string title, List<RichSegment> segments, bool isSuccess)
            : this(title, segments, isSuccess ? EndingKind.Success : EndingKind.Error) { }

        public EndingForm(string title, string message, EndingKind kind)
        {
            _kind = kind;
            // Readonly fields may only be passed as out arguments inside a constructor, which is
            // why the palette is resolved here and not later.
            ApplyPalette(out _accent, out _badgeBg);
            Build(title, message, null, null, null, null);
        }

        public EndingForm(string title, string messageBefore, string linkText, string messageAfter, EndingKind kind, Action onLinkClick)
        {
            _kind = kind;
            ApplyPalette(out _accent, out _badgeBg);
            // Worked example: "See " + "log" + " for details" gives one string, and the call below
            // passes start 4 and length 3, so only "log" becomes clickable; null parts count as
            // empty.
            string fullMessage = (messageBefore ?? string.Empty) + (linkText ?? string.Empty) + (messageAfter ?? string.Empty);
            Build(title, fullMessage, linkText, (messageBefore ?? string.Empty).Length, (linkText ?? string.Empty).Length, onLinkClick);
        }

        public EndingForm(string title, List<RichSegment> segments, EndingKind kind)
        {
            _kind = kind;
            ApplyPalette(out _accent, out _badgeBg);
            // A null list becomes an empty one, so the dialog then shows only the title, icon and
            // Close button.
            BuildRich(title, segments ?? new List<RichSegment>());
        }

        // Drop shadow for the borderless window.
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ClassStyle |= 0x20000; // CS_DROPSHADOW
                return cp;
            }
        }

        /// <summary>
        /// Any value other than Error, Warning or Info, including Success, falls through to the
        /// green success colours.
        /// </summary>
        private void ApplyPalette(out Color accent, out Color badge)
        {
            switch (_kind)
            {
                case EndingKind.Error: accent = ErrorAccent; badge = ErrorBadge; break;
                case EndingKind.Warning: accent = WarnAccent; badge = WarnBadge; break;
                case EndingKind.Info: accent = InfoAccent; badge = InfoBadge; break;
                default: accent = SuccessAccent; badge = SuccessBadge; break;
            }
        }

        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int val, int sz);

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Borderless window: ask DWM for rounded corners.
            int pref = DWMWCP_ROUND;
            // The 4 is the byte size of the int passed by reference; the returned HRESULT is not
            // inspected.
            DwmSetWindowAttribute(Handle, DWMWA_CORNER, ref pref, 4);
        }

        // Borderless window has no caption bar, so drag it from anywhere in the form.
        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Only presses on the form's own surface arrive here; the labels, message view and
            // button receive their own mouse events.
            if (e.Button == MouseButtons.Left) _drag = e.Location;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // Moves the window by the cursor's offset from the press point. Pressing at
                // (50,10) and moving to (53,8) shifts the form by (3,-2), after which the cursor
                // sits at (50,10) in client terms again.
                Location = new Point(Location.X + e.X - _drag.X, Location.Y + e.Y - _drag.Y);
            }
        }

        private void Build(string title, string message, string linkText, int? linkStart, int? linkLength, Action onLinkClick)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            BackColor = FormBg;
            DoubleBuffered = true;
            // The window text is set to the title even though no caption bar is drawn; the visible
            // title is the label added below.
            Text = title;

            var titleFont = new Font("Segoe UI", 12F, FontStyle.Bold);
            var msgFont = new Font("Segoe UI", 10F, FontStyle.Regular);

            // Geometry
            int textLeft = PadH + IconSize + IconGap;
            // 500 pixels acts as the wrap width here, so no line is measured wider than that.
            int naturalTextMax = MaxFormHeight;

            Size tSize = TextRenderer.MeasureText(title, titleFont, new Size(naturalTextMax, 0), TextFormatFlags.WordBreak);
            Size mSize = TextRenderer.MeasureText(message, msgFont, new Size(naturalTextMax, 0), TextFormatFlags.WordBreak);

            int naturalTextBlock = tSize.Height + TitleMsgGap + mSize.Height;
            int naturalTextCenterContent = Math.Max(IconSize, naturalTextBlock);
            // Short text is centred against the icon. With title height 22 and message height 17
            // the block is 44, under the 46-pixel icon, so the title starts at 28 + (46 - 44) / 2
            // = 29.
            int naturalTitleTop = PadV + (naturalTextBlock < IconSize ? (IconSize - naturalTextBlock) / 2 : 0);

            int textRightMargin = PadH;
            // textLeft is 28 + 46 + 18 = 92, so a 500-pixel message gives 92 + 500 + 28 = 620;
            // anything that yields less than 400 is raised to 400.
            int formWidth = Math.Max(400, textLeft + Math.Max(tSize.Width, mSize.Width) + textRightMargin);

            int naturalFormHeight = PadV + naturalTextCenterContent + PadV + FooterH;
            bool tooTall = naturalFormHeight > MaxFormHeight;
            // Example: a 600-pixel text block needs 28 + 600 + 28 + 62 = 718, which exceeds 500,
            // so the form is clamped to 500 and the message moves into a scroll panel.
            int formHeight = tooTall ? MaxFormHeight : naturalFormHeight;

            int availableContentH = tooTall
                ? formHeight - PadV - PadV - FooterH
                : naturalTextCenterContent;
            // In the clamped case, 500 - 28 - 28 - 62 = 382 pixels remain, and the icon is centred
            // in them at 28 + (382 - 46) / 2 = 196. Otherwise the area equals the taller of icon
            // and text, so the icon is centred against the text block.
            _iconTop = PadV + Math.Max(0, (availableContentH - IconSize) / 2);
            int titleTop = naturalTitleTop;

            // Title
            Controls.Add(new Label
            {
                Text = title,
                Location = new Point(textLeft, titleTop),
                Size = new Size(formWidth - textLeft - textRightMargin, tSize.Height + 2),
                Font = titleFont,
                ForeColor = TitleFg,
                BackColor = Color.Transparent,
                AutoSize = false
            });

            // Message — rendered as LinkLabel so an optional inline link is clickable
            // (no link → all text is inert).
            int messageTop = titleTop + tSize.Height + TitleMsgGap;
            int msgClientW = formWidth - textLeft - textRightMargin;
            // A link is wired up only when link text is non-empty and both offsets are present
            // with a positive length; the plain-text constructor passes nulls, so it never gets
            // one.
            bool hasLink = !string.IsNullOrEmpty(linkText) && linkStart.HasValue && linkLength.HasValue && linkLength.Value > 0;
            // LinkArea starts empty so that, unless hasLink replaces it below, none of the message
            // is clickable.
            var lblMessage = new LinkLabel
            {
                Text = message,
                Font = msgFont,
                LinkColor = _accent,
                ActiveLinkColor = _accent,
                VisitedLinkColor = _accent,
                LinkBehavior = LinkBehavior.HoverUnderline,
                ForeColor = MsgFg,
                BackColor = Color.Transparent,
                AutoSize = false,
                LinkArea = new LinkArea(0, 0)
            };
            if (hasLink)
            {
                lblMessage.LinkArea = new LinkArea(linkStart.Value, linkLength.Value);
                lblMessage.LinkClicked += (s, e) =>
                {
                    // Hide this dialog while the action runs, then close once it returns.
                    Hide();
                    // The finally block closes the dialog even when the action throws, and the
                    // exception still propagates after the close.
                    try { onLinkClick?.Invoke(); }
                    finally { Close(); }
                };
            }

            if (tooTall)
            {
                // With a 22-pixel title starting at 28, the message starts at 55 and the panel
                // gets 500 - 55 - 28 - 62 = 355 pixels of height.
                int scrollH = formHeight - messageTop - PadV - FooterH;

                // System scrollbar (created on demand when content overflows); the message
                // reserves room for it so the scrollbar never overlaps text.
                int sbw = SystemInformation.VerticalScrollBarWidth;
                var scrollPanel = new Panel
                {
                    Location = new Point(textLeft, messageTop),
                    Size = new Size(msgClientW, scrollH),
                    AutoScroll = true,
                    BackColor = FormBg,
                    BorderStyle = BorderStyle.None
                };
                // The label is narrowed by the scrollbar width plus 4 and re-measured at that
                // width, because narrower wrapping can add lines. Its full height then exceeds the
                // panel, which makes AutoScroll show the bar.
                int messageWidth = msgClientW - sbw - 4;
                Size mActual = TextRenderer.MeasureText(message, msgFont, new Size(messageWidth, 0), TextFormatFlags.WordBreak);
                lblMessage.Location = new Point(0, 0);
                lblMessage.Size = new Size(messageWidth, mActual.Height + 2);
                scrollPanel.Controls.Add(lblMessage);
                Controls.Add(scrollPanel);
            }
            else
            {
                lblMessage.Location = new Point(textLeft, messageTop);
                // Without overflow the label keeps the height measured at the 500-pixel wrap
                // width, plus 2 pixels of slack.
                lblMessage.Size = new Size(msgClientW, mSize.Height + 2);
                Controls.Add(lblMessage);
            }

            // Right-aligned PadH from the edge and centred in the footer at formHeight - 62 + 16;
            // its text comes from Tr.Get.
            var btnClose = new Button
            {
                Text = Tr.Get("Dlg.Common.close"),
                Size = new Size(100, 30),
                Font = new Font("Segoe UI", 9F, FontStyle.Regular),
                Cursor = Cursors.Default,
                Location = new Point(formWidth - 100 - PadH, formHeight - FooterH + (FooterH - 30) / 2)
            };
            btnClose.Click += (s, e) => Close();
            Controls.Add(btnClose);

            // The client size is set only after every control has been placed from the computed
            // width and height.
            ClientSize = new Size(formWidth, formHeight);
        }

        // Border, footer band and a rounded status badge; the icon is a vector glyph
        // drawn in the accent colour, so no bitmap assets are needed.
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // Width and height are reduced by one so the right and bottom edges of the outline
            // fall inside the client area.
            using (var p = new Pen(BorderCol))
                g.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);

            int footerTop = ClientSize.Height - FooterH;
            using (var b = new SolidBrush(FooterBg))
                g.FillRectangle(b, 1, footerTop, ClientSize.Width - 2, FooterH - 1);
            using (var p = new Pen(FooterLine))
                g.DrawLine(p, 1, footerTop, ClientSize.Width - 2, footerTop);

            // The chip is a 46-pixel square with 10-pixel corner radius, placed at the left
            // padding and the computed icon top.
            FillRoundRect(g, _badgeBg, PadH, _iconTop, IconSize, IconSize, 10);

            // All glyph sizes scale with IconSize: the stroke is 46 × 0.115 ≈ 5.3 pixels.
            float stroke = IconSize * 0.115f;
            float left = PadH, top = _iconTop;
            switch (_kind)
            {
                case EndingKind.Success:
                    // A three-point check mark: down from the left to a low vertex at 42% across,
                    // then up to the upper right.
                    using (var p = new Pen(_accent, stroke) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
                        g.DrawLines(p, new[] {
                            new PointF(left + IconSize * 0.21f, top + IconSize * 0.51f),
                            new PointF(left + IconSize * 0.42f, top + IconSize * 0.70f),
                            new PointF(left + IconSize * 0.79f, top + IconSize * 0.30f) });
                    break;
                case EndingKind.Error:
                    // Each end of the X is inset 46 × 0.27 ≈ 12.4 pixels from the chip's corners.
                    float cross = IconSize * 0.27f;
                    using (var p = new Pen(_accent, stroke) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    {
                        g.DrawLine(p, left + cross, top + cross, left + IconSize - cross, top + IconSize - cross);
                        g.DrawLine(p, left + IconSize - cross, top + cross, left + cross, top + IconSize - cross);
                    }
                    break;
                case EndingKind.Warning:
                    // Outlined triangle with a "!" inside, both in the accent colour.
                    using (var p = new Pen(_accent, stroke) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
                    {
                        // The fourth point repeats the first because DrawLines draws an open
                        // polyline; the repeat closes the triangle's outline.
                        var tri = new[] {
                            new PointF(left + IconSize * 0.50f, top + IconSize * 0.16f),
                            new PointF(left + IconSize - 4.6f, top + IconSize * 0.82f),
                            new PointF(left + 4.6f, top + IconSize * 0.82f),
                            new PointF(left + IconSize * 0.50f, top + IconSize * 0.16f) };
                        g.DrawLines(p, tri);
                    }
                    using (var p = new Pen(_accent, stroke) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                        g.DrawLine(p, left + IconSize * 0.50f, top + IconSize * 0.42f, left + IconSize * 0.50f, top + IconSize * 0.62f);
                    // The exclamation dot is slightly wider than the stroke and sits below the
                    // stem, centred at 72% of the icon height.
                    float dot = stroke * 1.05f;
                    using (var b = new SolidBrush(_accent))
                        g.FillEllipse(b, left + IconSize * 0.50f - dot / 2f, top + IconSize * 0.72f - dot / 2f, dot, dot);
                    break;
                case EndingKind.Info:
                    // A ring inset 46 × 0.14 ≈ 6.4 pixels, with a dot at 30% height and a stem
                    // from 44% to 74%, forming an "i".
                    float inset = IconSize * 0.14f;
                    using (var p = new Pen(_accent, stroke))
                        g.DrawEllipse(p, left + inset, top + inset, IconSize - 2f * inset, IconSize - 2f * inset);
                    float dia = stroke * 1.15f;
                    using (var b = new SolidBrush(_accent))
                        g.FillEllipse(b, left + IconSize * 0.50f - dia / 2f, top + IconSize * 0.30f - dia / 2f, dia, dia);
                    using (var p = new Pen(_accent, stroke) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                        g.DrawLine(p, left + IconSize * 0.50f, top + IconSize * 0.44f, left + IconSize * 0.50f, top + IconSize * 0.74f);
                    break;
            }
        }

        /// <summary>
        /// Traces four quarter arcs clockwise from the top-left corner, each of diameter 2 ×
        /// radius, then closes the figure. The width and height need to be at least that diameter
        /// for the corners to stay apart.
        /// </summary>
        private static void FillRoundRect(Graphics g, Color fill, int x, int y, int w, int h, int radius)
        {
            int d = radius * 2;
            using (var path = new GraphicsPath())
            {
                path.AddArc(x, y, d, d, 180, 90);
                path.AddArc(x + w - d, y, d, d, 270, 90);
                path.AddArc(x + w - d, y + h - d, d, d, 0, 90);
                path.AddArc(x, y + h - d, d, d, 90, 90);
                path.CloseFigure();
                using (var b = new SolidBrush(fill)) g.FillPath(b, path);
            }
        }

        /// <summary>
        /// One run of message text for BuildRich; Bold picks the bold font for that run.
        /// </summary>
        public class RichSegment
        {
            public string Text { get; set; }
            public bool Bold { get; set; }
            /// <summary>
            /// When set, a line break is placed before this segment's text.
            /// </summary>
            public bool NewLine { get; set; }
        }

        // RichTextBox rendering so segments can be bold. Caret is hidden on focus
        // (ReadOnly + HideCaret) so it reads as static copy rather than an input field.
        [DllImport("user32.dll")]
        private static extern bool HideCaret(IntPtr hWnd);

        private void BuildRich(string title, List<RichSegment> segments)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            BackColor = FormBg;
            DoubleBuffered = true;
            Text = title;

            var titleFont = new Font("Segoe UI", 12F, FontStyle.Bold);
            var msgFont = new Font("Segoe UI", 10F, FontStyle.Regular);

            int textLeft = PadH + IconSize + IconGap;
            int naturalTextMax = MaxFormHeight;
            // The segments are flattened into one plain string so their wrapped size can be
            // measured with the regular message font, whatever their Bold flags.
            var plain = new System.Text.StringBuilder();
            foreach (var seg in segments)
            {
                if (seg.NewLine) plain.Append('\n');
                plain.Append(seg.Text ?? string.Empty);
            }
            string flat = plain.ToString();
            Size tSize = TextRenderer.MeasureText(title, titleFont, new Size(naturalTextMax, 0), TextFormatFlags.WordBreak);
            Size mSize = TextRenderer.MeasureText(flat, msgFont, new Size(naturalTextMax, 0), TextFormatFlags.WordBreak);

            int naturalTextBlock = tSize.Height + TitleMsgGap + mSize.Height;
            int naturalTextCenterContent = Math.Max(IconSize, naturalTextBlock);
            int naturalTitleTop = PadV + (naturalTextBlock < IconSize ? (IconSize - naturalTextBlock) / 2 : 0);
            int textRightMargin = PadH;
            // Compared with Build, this uses a 420-pixel minimum and adds 12 more pixels to the
            // measured width.
            int formWidth = Math.Max(420, textLeft + Math.Max(tSize.Width, mSize.Width) + textRightMargin + 12);
            int naturalFormHeight = PadV + naturalTextCenterContent + PadV + FooterH;
            bool tooTall = naturalFormHeight > MaxFormHeight;
            int formHeight = tooTall ? MaxFormHeight : naturalFormHeight;
            int availableContentH = tooTall ? formHeight - PadV - PadV - FooterH : naturalTextCenterContent;
            _iconTop = PadV + Math.Max(0, (availableContentH - IconSize) / 2);

            Controls.Add(new Label
            {
                Text = title,
                Location = new Point(textLeft, naturalTitleTop),
                Size = new Size(formWidth - textLeft - textRightMargin, tSize.Height + 2),
                Font = titleFont,
                ForeColor = TitleFg,
                BackColor = Color.Transparent,
                AutoSize = false
            });

            int messageTop = naturalTitleTop + tSize.Height + TitleMsgGap;
            int viewW = formWidth - textLeft - textRightMargin;
            // Without overflow the box is as tall as the measured text plus 6 pixels; when clamped
            // it fills the space down to the footer padding, and its own vertical scrollbar is
            // turned on.
            int viewH = tooTall ? formHeight - messageTop - PadV - FooterH : mSize.Height + 6;

            var rtb = new RichTextBox
            {
                Location = new Point(textLeft, messageTop),
                Size = new Size(viewW, viewH),
                BorderStyle = BorderStyle.None,
                BackColor = FormBg,
                ForeColor = MsgFg,
                Font = msgFont,
                ReadOnly = true,
                TabStop = false,
                ScrollBars = tooTall ? RichTextBoxScrollBars.Vertical : RichTextBoxScrollBars.None,
                DetectUrls = false,
                WordWrap = true
            };
            rtb.GotFocus += (s, e) => HideCaret(rtb.Handle);

            var regular = new Font(msgFont, FontStyle.Regular);
            var bold = new Font(msgFont, FontStyle.Bold);
            // The selection fonts are only read by the box, so they go with the form.
            Disposed += (s, e) => { regular.Dispose(); bold.Dispose(); };
            foreach (var seg in segments)
            {
                // A break is only added once the box holds text, so a NewLine flag on the first
                // segment adds nothing here, although the measured string above includes it.
                if (seg.NewLine && rtb.TextLength > 0) rtb.AppendText("\n");
                // Collapsing the selection to the end makes the font and colour set next apply to
                // the text appended after it.
                rtb.SelectionStart = rtb.TextLength;
                rtb.SelectionLength = 0;
                rtb.SelectionFont = seg.Bold ? bold : regular;
                rtb.SelectionColor = MsgFg;
                rtb.AppendText(seg.Text ?? string.Empty);
            }
            // Leaves the caret at the start of the text instead of after the last appended
            // segment.
            rtb.SelectionStart = 0;
            rtb.SelectionLength = 0;
            Controls.Add(rtb);

            var btnClose = new Button
            {
                Text = Tr.Get("Dlg.Common.close"),
                Size = new Size(100, 30),
                Font = new Font("Segoe UI", 9F, FontStyle.Regular),
                Cursor = Cursors.Default,
                Location = new Point(formWidth - 100 - PadH, formHeight - FooterH + (FooterH - 30) / 2)
            };
            btnClose.Click += (s, e) => Close();
            Controls.Add(btnClose);

            ClientSize = new Size(formWidth, formHeight);
        }
    }
}
