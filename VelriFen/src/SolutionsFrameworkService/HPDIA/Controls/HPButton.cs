/*
 * Replaces the standard button rendering with a filled shape in BackColor and centered white text.
 * BackColor is the only drawing state. SetNormalColor picks the normal color of the pair that
 * IsRedButton selects, or gray when disabled, and mouse enter switches to the highlight color of
 * that pair. Enabling, disabling, mouse leave and IsRedButton all go back through SetNormalColor,
 * which repaints. The font family depends on UpgradeUtils.IsHPSA7.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;
using VelriFen;


namespace SolutionsFrameworkService.HPDIA.Controls
{
    public class HPButton : Button
    {
        private bool _IsRedButton;
        public bool IsRedButton
        {
            set
            {
                _IsRedButton = value;
                SetNormalColor();
            }
            get { return _IsRedButton; }
        }

        /// <summary>
        /// Field initializers run before the constructor body, so these colors are set when
        /// InitializeComponent calls SetNormalColor.
        /// </summary>
        private Color hpBlueNormal = ColorTranslator.FromHtml("#0096D6");
        private Color hpBlueHiLite = ColorTranslator.FromHtml("#006699");
        private Color hpRedNormal = ColorTranslator.FromHtml("#FFD7410B");
        private Color hpRedHiLite = ColorTranslator.FromHtml("#C1401A");

        public HPButton()
        {
            InitializeComponent();
        }

        void InitializeComponent()
        {
            this.MouseEnter += new EventHandler(this.HPButton_MouseEnter);
            this.MouseLeave += new EventHandler(this.HPButton_MouseLeave);
            this.EnabledChanged += new EventHandler(HPButton_EnabledChanged);
            SetNormalColor();
            if (UpgradeUtils.IsHPSA7)
            {
                this.Font = new Font(new FontFamily("Segoe UI"), 9.75f, FontStyle.Bold);
            }
            else
            {
                this.Font = new Font(new FontFamily("IXVEVO Simplified"), 9.75f, FontStyle.Bold);
            }
        }

        void HPButton_EnabledChanged(object sender, EventArgs e)
        {
            SetNormalColor();
        }

        /// <summary>
        /// base.OnPaint is not called, so DrawButton paints the whole face and no standard button
        /// visuals appear.
        /// </summary>
        protected override void OnPaint(PaintEventArgs pe)
        {
            SuspendLayout();
            Graphics graphics = pe.Graphics;
            DrawButton(graphics);
            ResumeLayout();
        }

        private void DrawButton(Graphics g)
        {
            // Two rectangles offset by cornerSize leave notches at the top-right and bottom-left,
            // which the ellipses round off; the other two corners stay square. For a 100x30
            // button: cornerSize 6, rectangles (0,0,94,24) and (6,6,94,24), and ellipses of
            // diameter 12 at (88,0) and (0,18). Under 5 pixels high, cornerSize is 0 and the shape
            // is a plain rectangle.
            int cornerSize = this.Height / 5;
            g.Clear(Color.White);
            SolidBrush brush = new SolidBrush(this.BackColor);
            g.FillRectangle(brush, 0, 0, this.Width - cornerSize, this.Height - cornerSize);
            g.FillRectangle(brush, cornerSize, cornerSize, this.Width - cornerSize, this.Height - cornerSize);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.FillEllipse(brush, this.Width - cornerSize * 2, 0, cornerSize * 2, cornerSize * 2);
            g.FillEllipse(brush, 0, this.Height - cornerSize * 2, cornerSize * 2, cornerSize * 2);
            SolidBrush textBrush = new SolidBrush(Color.White);
            SizeF textSize = g.MeasureString(this.Text, Font);
            g.DrawString(this.Text, Font, textBrush, this.Width / 2 - textSize.Width / 2, this.Height / 2 - textSize.Height / 2);
            brush.Dispose();
            textBrush.Dispose();
        }

        private void HPButton_MouseEnter(object sender, EventArgs e)
        {
            // The highlight applies only while enabled, so a disabled button stays gray under the
            // mouse.
            if (Enabled)
            {
                this.BackColor = _IsRedButton ? hpRedHiLite : hpBlueHiLite;
                this.Invalidate();
            }
        }

        void SetNormalColor()
        {
            if (this.Enabled)
            {
                this.BackColor = _IsRedButton ? hpRedNormal : hpBlueNormal;
                this.Cursor = Cursors.Hand;
            }
            else
            {
                this.BackColor = Color.Gray;
                this.Cursor = Cursors.Default;
            }
            this.Invalidate();
        }

        private void HPButton_MouseLeave(object sender, EventArgs e)
        {
            SetNormalColor();
        }
    }
}
