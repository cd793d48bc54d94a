/*
 * Displays a topmost progress dialog owned by a main form; setProgress moves the bar and appends a
 * percentage to the caption.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;


namespace DrataNor.ExECM.ecm.dlg
{
    public class ProgressDlg : Form
    {
        /// <summary>
        /// Base caption, from which each title update is rebuilt.
        /// </summary>
        private string text;
        private long lasttick;
        private IContainer components;
        private ProgressBar progressBar1;

        public ProgressDlg(Form mainForm, string text)
        {
            this.InitializeComponent();
            this.Owner = mainForm;
            this.progressBar1.Minimum = 0;
            this.text = this.Text = text;
        }

        public void setProgress(int maximum, int position)
        {
            // Position is clamped into 0..maximum before the bar is touched.
            if (position < 0)
                position = 0;
            if (position > maximum)
                position = maximum;
            if (this.progressBar1.Value > maximum)
                this.progressBar1.Value = maximum;
            try
            {
                this.progressBar1.Maximum = maximum;
                // With room left above the target, Value steps one past it and then back.
                if (maximum > position)
                    this.progressBar1.Value = position + 1;
                this.progressBar1.Value = position;
            }
            catch (Exception ex)
            {
                // Bar errors are only logged, and the title update below still runs.
                Logger.Error(ex, "progress bar exception:" + position.ToString() + "/" + maximum.ToString());
            }
            long ticks = DateTime.Now.Ticks;
            // Ticks are 100 ns, so the title changes at most every 0.1 s, except at 0 and at
            // completion; 25 of 200 shows "( 12.50% )".
            if (this.lasttick + 1000000L < ticks || maximum == position || position == 0)
            {
                this.Text = this.text + "( " + string.Format("{0:#,##0.00}", position * 100.0 / maximum) + "% )";
                this.lasttick = ticks;
            }
            this.progressBar1.Refresh();
            this.BringToFront();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
                this.components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a fixed, topmost dialog with no control box or taskbar entry.
        /// </summary>
        private void InitializeComponent()
        {
            this.progressBar1 = new ProgressBar();
            this.SuspendLayout();
            this.progressBar1.Location = new Point(12, 12);
            this.progressBar1.MarqueeAnimationSpeed = 0;
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new Size(261, 19);
            this.progressBar1.Step = 1;
            this.progressBar1.TabIndex = 0;
            this.AutoScaleDimensions = new SizeF(7f, 12f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(285, 45);
            this.ControlBox = false;
            this.Controls.Add(this.progressBar1);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ProgressDlg";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Progress ";
            this.TopMost = true;
            this.ResumeLayout(false);
        }
    }
}
