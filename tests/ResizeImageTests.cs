/*
 * Drives ResizeImage as a process on solid-colour PNGs written to a temp folder. It checks that a
 * resized image is fitted and centred on a transparent canvas, that a PNG already at the requested
 * size is copied byte for byte, and that each refused request exits 1 and leaves neither the
 * output nor its .partial file.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

public class ResizeImageTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test writes into its own random folder and
    /// the shared name out.png never collides.
    /// </summary>
    private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    private string Image(int width, int height, Color color)
    {
        string path = Path.Combine(dir, Path.GetRandomFileName() + ".png");
        using (var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb))
        {
            using (Graphics g = Graphics.FromImage(bitmap)) g.Clear(color);
            bitmap.Save(path, ImageFormat.Png);
        }
        return path;
    }

    private int Resize(string input, string output, string size, string original)
    {
        byte[] stdout;
        // The paths are quoted so that spaces survive, but size is not, so "100 100" becomes two
        // arguments and "100" leaves only four, which ResizeImage rejects.
        return Program.Run("ResizeImage/bin/ResizeImage.exe", "\"" + input + "\" \"" + output + "\" " + size + " \"" + original + "\"", new byte[0], out stdout);
    }

    [Fact]
    public void FitsTheImageCentredOnATransparentCanvas()
    {
        string input = Image(400, 200, Color.Red), output = Path.Combine(dir, "out.png");
        Assert.Equal(0, Resize(input, output, "100 100", input));
        using (var result = new Bitmap(output))
        {
            Assert.Equal(new Size(100, 100), result.Size);
            // 400x200 fitted into 100x100 becomes 100x50 drawn on rows 25 to 74, so rows 10 and 89
            // stay transparent, and column 0 at row 30 shows that the left edge is opaque red.
            Assert.Equal(0, result.GetPixel(50, 10).A);
            Assert.Equal(0, result.GetPixel(50, 89).A);
            Assert.Equal(Color.Red.ToArgb(), result.GetPixel(50, 50).ToArgb());
            Assert.Equal(Color.Red.ToArgb(), result.GetPixel(0, 30).ToArgb());
        }
        Assert.False(File.Exists(output + ".partial"));
    }

    [Fact]
    public void CopiesAPngAlreadyAtTheSize()
    {
        string input = Image(100, 100, Color.Blue), output = Path.Combine(dir, "out.png");
        // Bytes after the image's end, which no re-encoding would keep.
        File.AppendAllText(input, "kept");
        Assert.Equal(0, Resize(input, output, "100 100", input));
        Assert.Equal(File.ReadAllBytes(input), File.ReadAllBytes(output));
    }

    /// <summary>
    /// 15 is below the 16 minimum, and 8192x4096 allows each side but is 33554432 pixels, over the
    /// 16777216 cap. A transparent input checked against a red original fails the blank check.
    /// </summary>
    [Theory]
    [InlineData("exists", "100 100")]
    [InlineData("", "15 100")]
    [InlineData("", "8192 4096")]
    [InlineData("", "100")]
    [InlineData("blank", "100 100")]
    public void RefusesAndWritesNothing(string kind, string size)
    {
        string original = Image(400, 200, Color.Red), output = Path.Combine(dir, "out.png");
        string input = kind == "blank" ? Image(400, 200, Color.Transparent) : original;
        if (kind == "exists") File.WriteAllText(output, "kept");
        Assert.Equal(1, Resize(input, output, size, original));
        // The output exists afterwards only in the exists case, where it was created before the
        // run.
        Assert.Equal(kind == "exists", File.Exists(output));
        Assert.False(File.Exists(output + ".partial"));
    }
}
