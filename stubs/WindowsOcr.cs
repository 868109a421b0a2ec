// Stand-in for the Windows OCR and imaging types StudioOcr calls (Windows.Media.Ocr,
// Windows.Graphics.Imaging, Windows.Storage.Streams, Windows.Foundation), which only Windows has:
// just those members. Images are decoded by System.Drawing (libgdiplus under Mono) and text is
// recognised by Debian's tesseract. Each async call has done its work when it returns.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public interface IAsyncOperation<TResult>
    {
        TResult GetResults();
    }

    internal sealed class Completed<TResult> : IAsyncOperation<TResult>
    {
        private readonly TResult result;

        internal Completed(TResult result) { this.result = result; }

        public TResult GetResults() { return result; }
    }

    public struct Rect
    {
        public double X, Y, Width, Height;
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> operation)
        {
            return Task.FromResult(operation.GetResults());
        }
    }
}

namespace Windows.Storage.Streams
{
    public sealed class InMemoryRandomAccessStream : IDisposable
    {
        internal readonly MemoryStream Stream = new MemoryStream();

        public void Seek(ulong position) { Stream.Position = (long)position; }

        public void Dispose() { Stream.Dispose(); }
    }

    // Holds what is written until StoreAsync; disposing it closes the stream unless it was detached.
    public sealed class DataWriter : IDisposable
    {
        private readonly MemoryStream buffer = new MemoryStream();
        private InMemoryRandomAccessStream stream;

        public DataWriter(InMemoryRandomAccessStream stream) { this.stream = stream; }

        public void WriteBytes(byte[] value) { buffer.Write(value, 0, value.Length); }

        public IAsyncOperation<uint> StoreAsync()
        {
            uint stored = (uint)buffer.Length;
            buffer.WriteTo(stream.Stream);
            buffer.SetLength(0);
            return new Completed<uint>(stored);
        }

        public InMemoryRandomAccessStream DetachStream()
        {
            InMemoryRandomAccessStream detached = stream;
            stream = null;
            return detached;
        }

        public void Dispose()
        {
            if (stream != null) stream.Dispose();
        }
    }
}

namespace Windows.Graphics.Imaging
{
    // GDI+ keeps 32-bit pixels as BGRA, so the format and alpha mode asked for are taken as given.
    public enum BitmapPixelFormat { Bgra8 }

    public enum BitmapAlphaMode { Premultiplied }

    public sealed class BitmapDecoder
    {
        private Image image;

        public uint PixelWidth { get { return (uint)image.Width; } }

        public uint PixelHeight { get { return (uint)image.Height; } }

        public static IAsyncOperation<BitmapDecoder> CreateAsync(InMemoryRandomAccessStream stream)
        {
            return new Completed<BitmapDecoder>(new BitmapDecoder { image = Image.FromStream(stream.Stream) });
        }

        public IAsyncOperation<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat format, BitmapAlphaMode alphaMode)
        {
            return new Completed<SoftwareBitmap>(new SoftwareBitmap { Bitmap = new Bitmap(image) });
        }
    }

    public sealed class SoftwareBitmap : IDisposable
    {
        internal Bitmap Bitmap;

        public void Dispose() { Bitmap.Dispose(); }
    }
}

namespace Windows.Media.Ocr
{
    public sealed class OcrWord
    {
        public string Text { get; internal set; }

        public Rect BoundingRect { get; internal set; }
    }

    public sealed class OcrLine
    {
        public readonly List<OcrWord> Words = new List<OcrWord>();

        public string Text { get { return string.Join(" ", Words.Select(w => w.Text)); } }
    }

    public sealed class OcrResult
    {
        public readonly List<OcrLine> Lines = new List<OcrLine>();
    }

    public sealed class OcrEngine
    {
        private string language;

        public static uint MaxImageDimension { get { return 10000; } }

        public static OcrEngine TryCreateFromUserProfileLanguages()
        {
            // The first line names the tessdata folder; osd detects orientation and is no language.
            string language = Tesseract("--list-langs", new byte[0]).Split('\n').Skip(1).Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0 && l != "osd");
            return language == null ? null : new OcrEngine { language = language };
        }

        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
        {
            var png = new MemoryStream();
            bitmap.Bitmap.Save(png, ImageFormat.Png);
            var result = new OcrResult();
            string lineKey = null;
            // Columns: level, page, block, paragraph, line, word, left, top, width, height,
            // confidence, text. Level 5 rows are words; a new page, block, paragraph or line
            // number starts a new line.
            foreach (string[] row in Tesseract("stdin stdout -l " + language + " tsv", png.ToArray()).Split('\n').Select(r => r.Split('\t')))
            {
                if (row.Length < 12 || row[0] != "5" || row[11].Trim().Length == 0) continue;
                string key = string.Join(" ", row, 1, 4);
                if (key != lineKey) result.Lines.Add(new OcrLine());
                lineKey = key;
                result.Lines.Last().Words.Add(new OcrWord
                {
                    Text = row[11].Trim(),
                    BoundingRect = new Rect { X = double.Parse(row[6]), Y = double.Parse(row[7]), Width = double.Parse(row[8]), Height = double.Parse(row[9]) }
                });
            }
            return new Completed<OcrResult>(result);
        }

        private static string Tesseract(string arguments, byte[] input)
        {
            var info = new ProcessStartInfo("tesseract", arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            using (Process process = Process.Start(info))
            {
                // tesseract reads the whole image before it writes, so stdin is done before stdout.
                process.StandardInput.BaseStream.Write(input, 0, input.Length);
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
