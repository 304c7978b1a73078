// Stand-in for the native waveform renderer, which is not rebuilt here. It keeps a frame count
// and draws one frame at a time: a plain background and a sine trace whose phase moves on every
// frame.
using System;

public struct CWaveformRenderer
{
    private const uint Background = 0xFF102030;
    private const uint Trace = 0xFF40E060;

    private int _frameCount;

    /// <summary>
    /// Draws the next frame into 32-bit pixels; stride is the length of a row in bytes.
    /// </summary>
    public unsafe void Render(uint* pixels, int width, int height, int stride)
    {
        var phase = _frameCount++ * 0.1;
        var previous = -1;

        for (var x = 0; x < width; x++)
        {
            var y = (int) (height / 2 - Math.Sin(phase + 4 * Math.PI * x / width) * (height / 3));
            var from = previous < 0 ? y : Math.Min(previous, y);
            var to = previous < 0 ? y : Math.Max(previous, y);

            for (var row = 0; row < height; row++)
            {
                pixels[row * (stride / 4) + x] = row >= from && row <= to ? Trace : Background;
            }

            previous = y;
        }
    }
}
