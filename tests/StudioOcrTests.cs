/*
 * Runs StudioOcr on PNGs drawn here in black text on white, then parses the JSON it prints and
 * checks each line's text and bounding box. It also checks that each refusal gives its exit code
 * and prints nothing.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

public class StudioOcrTests
{
    private static byte[] Png(int width, int height, params string[] lines)
    {
        using (var bitmap = new Bitmap(width, height))
        using (var stream = new MemoryStream())
        {
            using (Graphics g = Graphics.FromImage(bitmap))
            using (var font = new Font("DejaVu Sans", 36))
            {
                g.Clear(Color.White);
                // Lines start at x 20 and 100 pixels apart, so each recognised line should sit
                // below the one before.
                for (int i = 0; i < lines.Length; i++) g.DrawString(lines[i], font, Brushes.Black, 20, 20 + 100 * i);
            }
            bitmap.Save(stream, ImageFormat.Png);
            return stream.ToArray();
        }
    }

    [Fact]
    public void PrintsEachLineWithItsBox()
    {
        byte[] output;
        Assert.Equal(0, Program.Run("StudioOcr/bin/StudioOcr.exe", "", Png(640, 220, "Hello world", "Second line here"), out output));
        var lines = new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(Encoding.UTF8.GetString(output));
        Assert.Equal(new[] { "Hello world", "Second line here" }, lines.Select(line => (string)line["text"]));
        // Each box lies inside the image, below the one before it.
        int top = 0;
        foreach (var line in lines)
        {
            int x = (int)line["x"], y = (int)line["y"], right = (int)line["right"], bottom = (int)line["bottom"];
            Assert.InRange(x, 0, right - 1);
            // y may equal the previous bottom, so boxes that touch pass and overlapping ones fail.
            Assert.InRange(y, top, bottom - 1);
            Assert.InRange(right, x + 1, 640);
            Assert.InRange(bottom, y + 1, 220);
            top = bottom;
        }
    }

    [Theory]
    [InlineData(3, "big")]
    [InlineData(4, "wide")]
    [InlineData(2, "no language")]
    public void Refuses(int exitCode, string kind)
    {
        // The big input is 32 MiB plus one byte, just over the limit, and a width of 10001 is one
        // more than the 10000 that OcrEngine.MaxImageDimension returns.
        byte[] input = kind == "big" ? new byte[32 * 1024 * 1024 + 1] : Png(kind == "wide" ? 10001 : 100, 20), output;
        // An empty folder given as TESSDATA_PREFIX leaves tesseract with no languages to list, so
        // no engine is created and StudioOcr returns 2.
        string tessdata = kind == "no language" ? Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName : null;
        Assert.Equal(exitCode, Program.Run("StudioOcr/bin/StudioOcr.exe", "", input, out output, tessdata));
        // Each refusal returns before any JSON is written, so stdout stays empty.
        Assert.Empty(output);
    }
}
