using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.VisualC;

namespace WaveformView
{
    partial class WaveformViewControl : UserControl
    {
        protected unsafe CWaveformRenderer* renderer;
        protected Bitmap bitmap;

        protected bool m_bValidKey;

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public unsafe WaveformViewControl()
        {

            bool initialized = false;
            try
            {



                m_bValidKey = false;
                InitializeComponent();
                renderer = NativeModule.CreateWaveformRenderer();


                initialized = true;
            }
            finally
            {
                if (!initialized)
                    base.Dispose(true);
            }
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();

            this.timer = new System.Windows.Forms.Timer(this.components);

            this.SuspendLayout();

            // 
            // timer
            // 
            this.timer.Enabled = true;
            this.timer.Interval = 15;
            this.timer.Tick += new EventHandler(this.timer_Tick);

            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Name = "WaveformViewControl";
            this.Size = new Size(329, 179);
            this.Paint += new PaintEventHandler(this.WaveformViewControl_Paint);
            this.ResumeLayout(false);

        }
        protected override void WndProc(ref Message m)
        {
            if (m.Msg != 0x14)
                base.WndProc(ref m);
        }
        #endregion


        private void WaveformViewControl_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            if (bitmap == null)
                this.UpdateRenderer();
            if (bitmap == null)
                return;

            g.DrawImageUnscaled(bitmap, 0, 0);
        }
        private void timer_Tick(object sender, EventArgs e)
        {
            this.UpdateRenderer();
            this.Update();
        }
        public void SetKey(int key)
        {
            this.m_bValidKey = ((key == 1107387860) ? 1 : 0) != 0;
        }

        #region Dispose Code
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {

                    ClearPointers();

                }
                finally
                {
                    base.Dispose(true);
                }

            }
            else
                base.Dispose(false);
        }
        #endregion
        private System.Windows.Forms.Timer timer;



    }
}
