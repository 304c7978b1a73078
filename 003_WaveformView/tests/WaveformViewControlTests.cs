/*
 * Tests the waveform control by painting it into bitmaps with DrawToBitmap. One test checks that
 * every column holds both the background and the trace. The other pumps the message loop so the
 * control's timer advances frames, compares the middle row of two paintings, then disposes the
 * control and checks that no tick recreates its bitmap.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using WaveformView;
using Xunit;

namespace WaveformViewTests
{
    public class WaveformViewControlTests
    {
        [Fact]
        public void DrawingShowsTheTraceOverTheBackground()
        {
            using (var control = new WaveformViewControl { Size = new Size(200, 100) })
            {
                var image = Draw(control);
                // For a height of 100 the trace stays within rows 17 to 83, so the pixel at (0, 0)
                // is always background.
                var background = image.GetPixel(0, 0);

                // Every column holds the background and, somewhere, the trace.
                for (var x = 0; x < image.Width; x++)
                {
                    var column = Enumerable.Range(0, image.Height).Select(y => image.GetPixel(x, y)).ToList();
                    Assert.Contains(background, column);
                    Assert.Contains(column, pixel => pixel != background);
                }
            }
        }

        [Fact]
        public void TimerMovesTheTraceAndStopsTouchingTheRendererAfterDispose()
        {
            using (var form = new Form { Size = new Size(300, 200) })
            {
                var control = new ProbedControl { Dock = DockStyle.Fill };
                form.Controls.Add(control);
                form.Show();

                // Pump keeps window messages, timer ticks included, running on this thread between
                // the paintings.
                Pump(200);
                var before = Draw(control);
                Pump(200);
                var after = Draw(control);
                // Only the middle row is compared; the phase moves 0.1 per frame, so after 200 ms
                // of ticks at least one pixel there should differ.
                Assert.Contains(Enumerable.Range(0, before.Width), x => before.GetPixel(x, before.Height / 2) != after.GetPixel(x, after.Height / 2));

                control.Dispose();
                Pump(200);
                // Pumping after Dispose gives any stray tick a chance to run, and a null Bitmap
                // shows that no tick rebuilt it.
                Assert.Null(control.Bitmap);
            }
        }

        /// <summary>
        /// Shows the bitmap that a tick would make anew if it still reached the renderer.
        /// </summary>
        private class ProbedControl : WaveformViewControl
        {
            public Bitmap Bitmap => bitmap;
        }

        private static Bitmap Draw(Control control)
        {
            var image = new Bitmap(control.Width, control.Height);
            control.DrawToBitmap(image, new Rectangle(Point.Empty, control.Size));
            return image;
        }

        private static void Pump(int milliseconds)
        {
            var watch = Stopwatch.StartNew();
            // Busy-waits for the given time, calling DoEvents instead of sleeping so the UI thread
            // keeps handling messages.
            while (watch.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
            }
        }
    }
}
