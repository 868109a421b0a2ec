/*
 * Fits an input image into a PNG of exactly the requested size, rejects results that look blank
 * next to a reference image, and writes through a ".partial" file that is renamed only after it is
 * reopened and checked. Main checks the arguments, then either copies an input that already
 * matches or redraws it scaled and centred. ValidateOutput runs before anything is saved. Every
 * failure prints its message and returns exit code 1.
 */
using System;
using System.IO;

internal static class ResizeImage
{
    /// <summary>
    /// Reads a 16x16 grid of matching points from the output and from the image at originalPath,
    /// keeping the largest RGB channel and the largest alpha seen in each.
    /// </summary>
    private static void ValidateOutput(System.Drawing.Bitmap output, string originalPath)
    {
        int width = output.Width;
        int height = output.Height;
        using (System.Drawing.Bitmap original = new System.Drawing.Bitmap(originalPath))
        {
            int maxColorOutput = 0;
            int maxColorOriginal = 0;
            int maxAlphaOutput = 0;
            int maxAlphaOriginal = 0;
            for (int y = 0; y < 16; y++)
            {
                for (int x = 0; x < 16; x++)
                {
                    // Each grid index maps to a proportional pixel: for x=15 and width 100,
                    // 15*100/16 gives column 93.
                    System.Drawing.Color outputPixel = output.GetPixel(Math.Min(width - 1, x * width / 16), Math.Min(height - 1, y * height / 16));
                    System.Drawing.Color originalPixel = original.GetPixel(Math.Min(original.Width - 1, x * original.Width / 16), Math.Min(original.Height - 1, y * original.Height / 16));
                    maxColorOutput = Math.Max(maxColorOutput, Math.Max(outputPixel.R, Math.Max(outputPixel.G, outputPixel.B)));
                    maxColorOriginal = Math.Max(maxColorOriginal, Math.Max(originalPixel.R, Math.Max(originalPixel.G, originalPixel.B)));
                    maxAlphaOutput = Math.Max(maxAlphaOutput, outputPixel.A);
                    maxAlphaOriginal = Math.Max(maxAlphaOriginal, originalPixel.A);
                }
            }
            // Fails when the output is all black but the original had bright, visible pixels, or
            // when the output is fully transparent but the original was not.
            if ((maxColorOutput == 0 && maxColorOriginal > 16 && maxAlphaOriginal > 16) || (maxAlphaOutput == 0 && maxAlphaOriginal > 16))
                throw new IOException("GPU returned an unexpectedly blank image; original retained");
        }
    }

    private static int Main(string[] args)
    {
        try
        {
            if (args.Length != 5) throw new ArgumentException("Expected input output width height original");
            int width = int.Parse(args[2]), height = int.Parse(args[3]);
            // Each side must be 16 to 8192 and the area at most 16,777,216 pixels, so 8192x2048
            // passes but 8192x4096 fails.
            if (width < 16 || height < 16 || width > 8192 || height > 8192 || (long)width * height > 16777216L) throw new ArgumentException("Invalid output dimensions");
            // An existing output is never overwritten.
            if (File.Exists(args[1])) throw new IOException("Output already exists");
            string partial = args[1] + ".partial";
            using (var source = (System.Drawing.Bitmap)System.Drawing.Image.FromFile(args[0], true))
            {
                // An input that is already a PNG of the target size is copied byte for byte, but
                // it is still compared against the original first.
                if (source.Width == width && source.Height == height && source.RawFormat.Guid == System.Drawing.Imaging.ImageFormat.Png.Guid)
                {
                    ValidateOutput(source, args[4]);
                    File.Copy(args[0], partial, false);
                }
                else
                {
                    using (var output = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                    {
                        if ((long)source.Width * source.Height > 268435456L) throw new ArgumentException("Input too large");
                        // The smaller ratio keeps the aspect ratio: 400x200 into 100x100 gives
                        // scale 0.25, a 100x50 image drawn at y=25.
                        double scale = Math.Min((double)width / source.Width, (double)height / source.Height);
                        int outW = Math.Max(1, Math.Min(width, (int)Math.Round(source.Width * scale))), outH = Math.Max(1, Math.Min(height, (int)Math.Round(source.Height * scale)));
                        using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(output))
                        using (var attrs = new System.Drawing.Imaging.ImageAttributes())
                        {
                            // SourceCopy writes source alpha as it is instead of blending it over
                            // the empty bitmap.
                            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                            // Mirrored wrapping gives bicubic sampling real pixels past the source
                            // edges, which avoids a faint border.
                            attrs.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                            g.DrawImage(source, new System.Drawing.Rectangle((width - outW) / 2, (height - outH) / 2, outW, outH), 0, 0, source.Width, source.Height, System.Drawing.GraphicsUnit.Pixel, attrs);
                        }
                        ValidateOutput(output, args[4]);
                        output.Save(partial, System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
            }
            // The saved file is reopened so that only a readable image of the right size is moved
            // into place.
            using (System.Drawing.Image check = System.Drawing.Image.FromFile(partial))
                if (check.Width != width || check.Height != height) throw new IOException("Output verification failed");
            File.Move(partial, args[1]);
            return 0;
        }
        catch (Exception ex)
        {
            // Only the message is reported, and exit code 1 marks the failure.
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}
