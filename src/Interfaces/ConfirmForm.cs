/*
 * Shows a borderless, always-on-top yes/no dialog sized to its measured title and message. An
 * optional EndingKind picks an accent color, a badge color and a glyph. The constructor picks the
 * palette, then Build measures the text and sizes the form, capping its height at 500 pixels and
 * moving the message into a scrolling panel when it would be taller. Build also places the labels
 * and the two buttons and stores the icon's top in _iconTop. OnPaint later reads _iconTop and the
 * palette fields to draw the border, the footer band and, for themed dialogs, the badge and glyph.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using FenlaLor.Services;

namespace FenlaLor.Interfaces
{
    /// <summary>
    /// Themed modal that replaces MessageBox.Show.
    /// Supports success/error/warning/info themes via nullable `kind` parameter.
    /// </summary>
    public class ConfirmForm : Form
    {
        // ── Theme per ending type ──────────────────────────────────────────
        // Success -> green   |  Error  -> red     |  Warning -> amber
        // Info    -> blue    |  (no kind) -> no icon, default buttons
        private static readonly Color SuccessAccent = Color.FromArgb(5, 150, 105);
        /// <summary>
        /// Each accent color is used for the glyph strokes and the Yes button fill, and its badge
        /// partner fills the rounded square behind the glyph.
        /// </summary>
        private static readonly Color SuccessBadge  = Color.FromArgb(209, 250, 229);
        private static readonly Color ErrorAccent   = Color.FromArgb(225, 29, 72);
        private static readonly Color ErrorBadge    = Color.FromArgb(255, 228, 230);
        private static readonly Color WarnAccent    = Color.FromArgb(217, 119, 6);
        private static readonly Color WarnBadge     = Color.FromArgb(254, 243, 199);
        private static readonly Color InfoAccent    = Color.FromArgb(37, 99, 235);
        private static readonly Color InfoBadge     = Color.FromArgb(219, 234, 254);

        // Neutral tones shared by all variants (always flat)
        private static readonly Color FormBg     = Color.White;
        private static readonly Color BorderCol  = Color.FromArgb(226, 232, 240);
        private static readonly Color FooterBg   = Color.FromArgb(248, 250, 252);
        private static readonly Color FooterLine = Color.FromArgb(226, 232, 240);
        private static readonly Color TitleFg    = Color.FromArgb(15, 23, 42);
        private static readonly Color MsgFg      = Color.FromArgb(100, 116, 139);
        // ──────────────────────────────────────────────────────────────────

        private readonly EndingKind? _kind;   // null = plain message, no icon
        /// <summary>
        /// True for every non-null kind; it gates the palette, the text indent, the icon centering,
        /// the Yes button styling and all icon painting.
        /// </summary>
        private readonly bool  _hasIcon;
        private readonly Color _accent;       // icon circle border/check color
        private readonly Color _badgeBg;      // icon circle fill
        /// <summary>
        /// Layout sizes in pixels, shared by Build for placement and by OnPaint, which must agree
        /// with it on footer height and icon position.
        /// </summary>
        private const int PadH    = 28;
        private const int PadV    = 28;
        private const int IconSize = 46;
        private const int IconGap  = 18;
        private const int FooterH  = 62;
        private const int TitleMsgGap = 5;
        private const int BtnW = 100, BtnH = 30, BtnGap = 10;
        /// <summary>
        /// Caps the total form height, footer included; taller content switches the message into a
        /// scrolling panel.
        /// </summary>
        private const int MaxFormHeight = 500;

        // DWM
        private const int DWMWA_CORNER = 33;
        /// <summary>
        /// Attribute 33 with value 2 asks the desktop window manager for rounded window corners.
        /// </summary>
        private const int DWMWCP_ROUND = 2;
        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(
            IntPtr hwnd, int attr, ref int val, int sz);

        // Drag
        private Point _drag;

        // ── Constructor ───────────────────────────────────────────────────

        public ConfirmForm(string title, string message,
                           string yesText = null, string noText = null,
                           EndingKind? kind = null)
        {
            _kind    = kind;
            // Any supplied kind, Success included, turns on the icon.
            _hasIcon = kind != null;

            // The palette is only read when there is an icon, so plain dialogs leave both colors
            // at their default; the call must stay in the constructor because it writes readonly
            // fields.
            if (_hasIcon)
                ApplyPalette(out _accent, out _badgeBg);

            // Missing button captions fall back to the text Tr.Get returns for the shared yes and
            // no keys.
            Build(title, message, yesText ?? Tr.Get("Dlg.Common.yes"), noText ?? Tr.Get("Dlg.Common.no"));
        }

        private void ApplyPalette(out Color accent, out Color badge)
        {
            // Reading _kind.Value would throw on null, which the _hasIcon check before the call
            // rules out.
            switch (_kind.Value)
            {
                case EndingKind.Error:
                    accent = ErrorAccent; badge = ErrorBadge; break;
                case EndingKind.Warning:
                    accent = WarnAccent;  badge = WarnBadge;  break;
                case EndingKind.Info:
                    accent = InfoAccent;  badge = InfoBadge;  break;
                // Success and any value not listed above both get the green palette.
                default:  // Success
                    accent = SuccessAccent; badge = SuccessBadge; break;
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            int pref = DWMWCP_ROUND;
            // The size 4 is the byte size of the int preference; the returned HRESULT is not
            // checked.
            DwmSetWindowAttribute(Handle, DWMWA_CORNER, ref pref, 4);
        }

        protected override CreateParams CreateParams
        {
            get
            {
                const int CS_DROPSHADOW = 0x00020000;
                var cp = base.CreateParams;
                // Adds the class-level drop shadow, since the borderless form has no frame of its
                // own to set it apart.
                cp.ClassStyle |= CS_DROPSHADOW;
                return cp;
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Remembers the grab point in client coordinates for the drag in OnMouseMove.
            if (e.Button == MouseButtons.Left) _drag = e.Location;
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Moves the form by the cursor's offset from the grab point: grabbed at (50,10) and
            // moved to (60,12), the form shifts 10 right and 2 down; only presses on the form's
            // own surface, not on its child controls, start a drag.
            if (e.Button == MouseButtons.Left)
                Location = new Point(
                    Location.X + e.X - _drag.X,
                    Location.Y + e.Y - _drag.Y);
        }

        // ── Build ─────────────────────────────────────────────────────────

        private int _iconTop = PadV;

        /// <summary>
        /// Does all layout once, in client coordinates, before the form is shown; the sizes chosen
        /// here fix where OnPaint draws.
        /// </summary>
        private void Build(string title, string message, string yesText, string noText)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition   = FormStartPosition.CenterScreen;
            TopMost         = true;
            BackColor       = FormBg;
            DoubleBuffered  = true;

            this.Text = title;

            Font fTitle = new Font("Segoe UI", 12f, FontStyle.Bold);
            Font fMsg   = new Font("Segoe UI", 10f, FontStyle.Regular);

            // With an icon the text starts at 28 + 46 + 18 = 92 pixels; without one it starts at
            // the 28-pixel padding.
            int textLeft  = _hasIcon ? PadH + IconSize + IconGap : PadH;
            int maxInner  = MaxFormHeight;
            // Both texts are measured with word wrapping at 500 pixels wide, so the form width is
            // set by the longest wrapped line.
            var titleSize = TextRenderer.MeasureText(title,   fTitle,
                new Size(maxInner, 0), TextFormatFlags.WordBreak);
            var msgSize   = TextRenderer.MeasureText(message, fMsg,
                new Size(maxInner, 0), TextFormatFlags.WordBreak);

            int textBlockH = titleSize.Height + TitleMsgGap + msgSize.Height;
            int innerH     = _hasIcon ? Math.Max(IconSize, textBlockH) : textBlockH;
            // Text shorter than the icon is centered against it: a 40-pixel text block starts (46
            // - 40) / 2 = 3 below the padding, at y 31.
            int baseTitleY = PadV + (_hasIcon && textBlockH < IconSize
                                      ? (IconSize - textBlockH) / 2 : 0);

            // Width is the text indent plus the wider text plus right padding, never under 400:
            // with an icon and 300-pixel text it is 92 + 300 + 28 = 420.
            int formWidth   = Math.Max(400, textLeft + Math.Max(titleSize.Width,
                              msgSize.Width) + PadH);
            int minFormWidth = 210 + PadH * 2;
            formWidth = Math.Max(formWidth, minFormWidth);
            // With a 46-pixel inner block this is 28 + 46 + 28 + 62 = 164; the scrolling layout
            // starts once the inner block exceeds 382.
            int desiredFormH = PadV + innerH + PadV + FooterH;
            bool scrollbarVisible = desiredFormH > MaxFormHeight;
            int formHeight  = scrollbarVisible ? MaxFormHeight : desiredFormH;

            // Vertically center icon within visible area
            if (_hasIcon)
            {
                int visibleH = scrollbarVisible
                    ? formHeight - PadV - PadV - FooterH
                    : innerH;
                // When scrolling, the icon is centered in the 382 pixels between paddings and
                // footer, at 28 + (382 - 46) / 2 = 196; otherwise it is centered beside the text,
                // at 28 + (100 - 46) / 2 = 55 for a 100-pixel block.
                _iconTop = PadV + Math.Max(0, (visibleH - IconSize) / 2);
            }

            // The title is never placed in the scrolling panel, so it stays visible when the
            // message scrolls.
            var lblTitle = new Label
            {
                Text      = title,
                Location  = new Point(textLeft, baseTitleY),
                Size      = new Size(formWidth - textLeft - PadH, titleSize.Height + 2),
                Font      = fTitle,
                ForeColor = TitleFg,
                BackColor = Color.Transparent,
                AutoSize  = false,
            };
            Controls.Add(lblTitle);

            int msgTop   = baseTitleY + titleSize.Height + TitleMsgGap;
            int msgWidth = formWidth - textLeft - PadH;

            var lblMsg = new Label
            {
                Text      = message,
                Font      = fMsg,
                ForeColor = MsgFg,
                BackColor = Color.Transparent,
                AutoSize  = false,
            };
            if (scrollbarVisible)
            {
                // The panel fills the space from the message top down to the bottom padding above
                // the footer.
                int visibleH   = formHeight - msgTop - PadV - FooterH;
                int scrollbarW = SystemInformation.VerticalScrollBarWidth;
                var scrollPanel = new Panel
                {
                    Location    = new Point(textLeft, msgTop),
                    Size        = new Size(msgWidth, visibleH),
                    AutoScroll  = true,
                    BackColor   = FormBg,
                    BorderStyle = BorderStyle.None,
                };
                // The message is measured again at a narrower width, leaving room for the
                // scrollbar and a small margin, because wrapping narrower can make it taller and
                // the label must hold all of it for AutoScroll to reach the end.
                int innerW  = msgWidth - scrollbarW - 4;
                var innerSize = TextRenderer.MeasureText(message, fMsg,
                    new Size(innerW, 0), TextFormatFlags.WordBreak);
                lblMsg.Location = new Point(0, 0);
                lblMsg.Size     = new Size(innerW, innerSize.Height + 2);
                scrollPanel.Controls.Add(lblMsg);
                Controls.Add(scrollPanel);
            }
            else
            {
                lblMsg.Location = new Point(textLeft, msgTop);
                // The extra 2 pixels of height over the measured size, as on the title, is slack
                // so the last line is not clipped.
                lblMsg.Size     = new Size(msgWidth, msgSize.Height + 2);
                Controls.Add(lblMsg);
            }

            int footerY = formHeight - FooterH;
            // Buttons are vertically centered in the footer, 16 pixels below its top line.
            int btnY    = footerY + (FooterH - BtnH) / 2;
            int btnX_Yes = formWidth - BtnW - PadH;
            // Yes sits against the right padding and No to its left: in a 420-wide form Yes starts
            // at 292 and No at 182.
            int btnX_No  = btnX_Yes - BtnGap - BtnW;

            var btnNo = new Button
            {
                Text         = noText,
                Size         = new Size(BtnW, BtnH),
                Font         = new Font("Segoe UI", 9f, FontStyle.Regular),
                Cursor       = Cursors.Default,
                Location     = new Point(btnX_No, btnY),
                DialogResult = DialogResult.No,
            };
            // Setting DialogResult and closing here also ends the form when it is shown with Show
            // rather than ShowDialog.
            btnNo.Click += (s, e) => { DialogResult = DialogResult.No; Close(); };

            var btnOk = new Button
            {
                Text         = yesText,
                Size         = new Size(BtnW, BtnH),
                Font         = new Font("Segoe UI", 9f, FontStyle.Bold),
                Cursor       = Cursors.Default,
                Location     = new Point(btnX_Yes, btnY),
                DialogResult = DialogResult.Yes,
            };
            if (_hasIcon)
            {
                // Themed dialogs get a flat, borderless Yes button filled with the accent color;
                // plain dialogs keep the system button look.
                btnOk.FlatStyle = FlatStyle.Flat;
                btnOk.FlatAppearance.BorderSize = 0;
                btnOk.BackColor = _accent;
                btnOk.ForeColor = Color.White;
            }
            btnOk.Click += (s, e) => { DialogResult = DialogResult.Yes; Close(); };

            Controls.Add(btnNo);
            Controls.Add(btnOk);

            // Enter triggers Yes and Escape triggers No.
            AcceptButton = btnOk;
            CancelButton = btnNo;
            // Set after the controls are placed; with no border the client area is the whole
            // window, which OnPaint relies on.
            ClientSize   = new Size(formWidth, formHeight);

            // Controls do not dispose a font they are given, so the four fonts go with the form.
            Disposed += (s, e) => { fTitle.Dispose(); fMsg.Dispose(); btnNo.Font.Dispose(); btnOk.Font.Dispose(); };
        }

        // ── OnPaint ───────────────────────────────────────────────────────

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // The 1-pixel border is drawn inside the client area, hence the minus-one width and
            // height.
            using (var borderPen = new Pen(BorderCol))
                g.DrawRectangle(borderPen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);

            int footerY = ClientSize.Height - FooterH;
            using (var footerBrush = new SolidBrush(FooterBg))
                g.FillRectangle(footerBrush, 1, footerY, ClientSize.Width - 2, FooterH - 1);
            using (var linePen = new Pen(FooterLine))
                g.DrawLine(linePen, 1, footerY, ClientSize.Width - 2, footerY);

            // Plain dialogs stop after the frame and footer.
            if (!_hasIcon) return;

            // ── Dynamic icon: drawn per theme (flat colors) ───────────────
            FillRoundRect(g, _badgeBg, PadH, _iconTop, IconSize, IconSize, BtnGap);

            // Glyph coordinates below are offsets inside the 46-pixel icon square whose top-left
            // is (PadH, _iconTop).
            float iw  = 5.29f;   // stroke width
            int   ix  = PadH;
            float iYo = _iconTop;

            // A kind with no case here still gets the badge from above but no glyph.
            switch (_kind.Value)
            {
                case EndingKind.Success:
                {
                    // The check mark is one polyline of three points with round joins and caps.
                    using (var p = new Pen(_accent, iw)
                           { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
                        g.DrawLines(p, new[]
                        {
                            new PointF(ix + 9.66f, iYo + 23.46f),
                            new PointF(ix + 19.32f, iYo + 32.20f),
                            new PointF(ix + 36.34f, iYo + 13.80f),
                        });
                    break;
                }

                case EndingKind.Error:
                {
                    float m = 12.42f;
                    using (var p = new Pen(_accent, iw)
                           { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    {
                        // Two diagonals inset 12.42 from each edge of the square, from (12.42,
                        // 12.42) to (33.58, 33.58) and mirrored.
                        g.DrawLine(p, ix + m,      iYo + m,      ix + 46f - m, iYo + 46f - m);
                        g.DrawLine(p, ix + 46f - m, iYo + m,     ix + m,       iYo + 46f - m);
                    }
                    break;
                }

                case EndingKind.Warning:
                {
                    // Repeating the first point closes the triangle so its apex is joined like the
                    // other corners.
                    using (var p = new Pen(_accent, iw)
                           { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
                        g.DrawLines(p, new[]
                        {
                            new PointF(ix + 23.00f, iYo + 7.36f),
                            new PointF(ix + 41.40f, iYo + 37.72f),
                            new PointF(ix + 4.60f,  iYo + 37.72f),
                            new PointF(ix + 23.00f, iYo + 7.36f),
                        });
                    using (var p = new Pen(_accent, iw) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                        g.DrawLine(p, ix + 23, iYo + 19.32f, ix + 23, iYo + 28.52f);
                    // The dot below the stem is slightly wider than the stroke, about 5.55 pixels
                    // across.
                    float dd = iw * 1.05f;
                    using (var fdb = new SolidBrush(_accent))
                        g.FillEllipse(fdb, ix + 23 - dd / 2, iYo + 33.12f - dd / 2, dd, dd);
                    break;
                }

                case EndingKind.Info:
                {
                    float rr = 6.44f;
                    using (var p = new Pen(_accent, iw))
                        g.DrawEllipse(p, ix + rr, iYo + rr, 46 - 2 * rr, 46 - 2 * rr);
                    // The dot sits above the stem and is about 6.08 pixels across.
                    float dd = iw * 1.15f;
                    using (var fdb = new SolidBrush(_accent))
                        g.FillEllipse(fdb, ix + 23 - dd / 2, iYo + 13.80f - dd / 2, dd, dd);
                    using (var p = new Pen(_accent, iw) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                        g.DrawLine(p, ix + 23, iYo + 20.24f, ix + 23, iYo + 34.04f);
                    break;
                }
            }
        }

        private static void FillRoundRect(Graphics g, Color fill,
                                           int x, int y, int w, int h, int radius)
        {
            // Each corner is a quarter arc of a circle with diameter twice the radius, 20 for the
            // 10-pixel radius used for the badge.
            int d = radius * 2;
            using (var p = new GraphicsPath())
            {
                // Arcs are added clockwise starting at the top-left; the path joins each arc to
                // the next with a straight edge, and CloseFigure adds the last edge back to the
                // start.
                p.AddArc(x,         y,         d, d, 180, 90);
                p.AddArc(x+w-d,     y,         d, d, 270, 90);
                p.AddArc(x+w-d,     y+h-d,     d, d,   0, 90);
                p.AddArc(x,         y+h-d,     d, d,  90, 90);
                p.CloseFigure();
                using (var b = new SolidBrush(fill))
                    g.FillPath(b, p);
            }
        }
    }
}
