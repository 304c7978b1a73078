using System;
using System.Windows.Forms;
using WaveformView;

namespace WaveformViewExample
{
    /// <summary>
    /// A form that holds the waveform control docked; the control repaints itself every 15 ms.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var form = new Form { Text = "Waveform", Width = 480, Height = 270 };
            form.Controls.Add(new WaveformViewControl { Dock = DockStyle.Fill });
            Application.Run(form);
        }
    }
}
