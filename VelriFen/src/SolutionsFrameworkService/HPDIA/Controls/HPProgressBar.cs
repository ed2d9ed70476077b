using System;
using System.Drawing;
using System.Windows.Forms;
using VelriFen;

namespace SolutionsFrameworkService.HPDIA.Controls
{

    public class HPProgressBar : UserControl
    {
        private int min;
        private int max = 100;
        private int val;
        private Color BarColor = ColorTranslator.FromHtml("#0096D6");
        private System.Drawing.Font hpFont = new Font("IXVEVO Simplified", (float)11, System.Drawing.FontStyle.Bold);

        public HPProgressBar()
        {
            if (UpgradeUtils.IsHPSA7) 
            {
                hpFont = new Font(new FontFamily("Segoe UI"),(float) 11, System.Drawing.FontStyle.Bold);
            }
            else 
            {
                hpFont = new Font(new FontFamily("IXVEVO Simplified"), (float)11, System.Drawing.FontStyle.Bold);
            }
        }
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Invalidate();
        }
        #region Public Poperties
        public int Minimum
        {
            get
            {
                return min;
            }
            set
            {
                // Prevent a negative value.
                if (value < 0) value = 0;
                if (value > max)
                {
                    max = value;
                }
                min = value;

                // Make sure that the value is still in range.
                if (val < min) val = min;

                // Invalidate the control to get a repaint.
                this.Invalidate();
            }
        }

        // Max property.
        public int Maximum
        {
            get
            {
                return max;
            }
            set
            {
                // Make sure that the max value is not smaller than the min value.
                if (value < min) min = value;

                max = value;

                // Make sure that the value is still in range.
                if (val > max) val = max;

                // Invalidate the control to get a repaint.
                Invalidate();
            }
        }

        // Value property.
        public int Value
        {
            get
            {
                return val;
            }
            set
            {
                // Make sure that the value does not stray outside the valid range.
                if (value < min)
                {
                    val = min;
                }
                else if (value > max)
                {
                    val = max;
                }
                else
                {
                    val = value;
                }

                // Invalidate the control to get a repaint.
                this.Invalidate(this.ClientRectangle);
            }
        }
        #endregion
        protected override void OnPaint(PaintEventArgs e)
        {


            Graphics g = e.Graphics;
            
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

            SolidBrush backBrush = new SolidBrush(BarColor);

            // An empty range (min equal to max) draws no bar.
            float percent = max > min ? (float)(val - min) / (float)(max - min) : 0;

            Rectangle barBounds = this.ClientRectangle;
            barBounds.Width = (int)((float)(barBounds.Width) * percent);

            if (ProgressBarRenderer.IsSupported)
                ProgressBarRenderer.DrawHorizontalBar(e.Graphics,
                    e.ClipRectangle);
            else
            {
                // Draw the border which CSS browsers do automatically.
                g.DrawRectangle(Pens.Gray, 0, 0, this.Width, this.Height);
            }
            g.FillRectangle(backBrush, barBounds);
            backBrush.Dispose();
        }
    }
}
