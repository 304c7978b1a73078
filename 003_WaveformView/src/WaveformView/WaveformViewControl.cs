using System.Drawing;
using System.Drawing.Imaging;

namespace WaveformView
{
    public partial class WaveformViewControl
    {
        /// <summary>
        /// Keeps the bitmap the size of the control, has the renderer draw its current frame into
        /// it and invalidates the control; does nothing without a renderer or an area to draw.
        /// </summary>
        private unsafe void UpdateRenderer()
        {
            if (renderer == null || Width <= 0 || Height <= 0)
                return;

            if (bitmap == null || bitmap.Size != Size)
            {
                bitmap?.Dispose();
                bitmap = new Bitmap(Width, Height, PixelFormat.Format32bppRgb);
            }

            var data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
            try
            {
                renderer->Render((uint*) data.Scan0, data.Width, data.Height, data.Stride);
            }
            finally
            {
                bitmap.UnlockBits(data);
            }

            Invalidate();
        }

        private unsafe void ClearPointers()
        {
            if (renderer != null)
            {
                NativeModule.DestroyWaveformRenderer(renderer);
                renderer = null;
            }

            bitmap?.Dispose();
            bitmap = null;
        }
    }
}
