/*
 * Composes one bitmap from several images, each given an equal pie slice around the centre on a
 * black background; Draw runs only on Windows 6.1 or later.
 */
using System.Drawing;

namespace PluralRichPresence.Avatar;

public class ImageSplitter
{
    public int Width;
    public int Height;

    Image[] images;

    public ImageSplitter(int width, int height, Image[] images)
    {
        Width = width;
        Height = height;
        this.images = images;
    }

    public Bitmap Draw()
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(6, 1))
        {
            throw new NotSupportedException("This OS is unsupported");
        }

        Bitmap result = new Bitmap(Width, Height);

        using (Graphics g = Graphics.FromImage(result))
        {
            g.Clear(Color.Black);

            var angle = 360f / images.Length;
            var start = 0f;

            foreach (var image in images)
            {
                using var rounded = new global::System.Drawing.Drawing2D.GraphicsPath();

                // The ellipse is twice the bitmap's size and centred on it, so slices reach the
                // corners; with 3 images they span 0–120, 120–240 and 240–360 degrees.
                rounded.AddPie(-Width / 2, -Height / 2, Width * 2, Height * 2, start, angle);
                g.SetClip(rounded);
                g.DrawImage(image, 0, 0, Width, Height);
                start += angle;
            }
        }

        return result;
    }
}
