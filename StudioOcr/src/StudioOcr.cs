using System;
using System.Linq;
using System.Web.Script.Serialization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

// OCR sidecar. Reads the raw bytes of one image from stdin and prints
// one text element per recognized line as a JSON array:
//   [{"text": "<line text>", "x": <left>, "y": <top>,
//     "right": <right>, "bottom": <bottom>}, ...]
// where x / y / right / bottom are pixel coordinates of the line's
// bounding box in the input image (0,0 = top-left).
// Exit codes: 2 when no OCR language is available, 3 when the input is
// larger than 32 MiB, 4 when the image exceeds the OCR engine's maximum
// dimension, 1 on any other error (the exception type goes to stderr).
internal class StudioOcr {
    private const int MaxInputBytes = 32 * 1024 * 1024;

    static int Main() {
        try {
            var engine = OcrEngine.TryCreateFromUserProfileLanguages();
            if (engine == null) {
                return 2;
            }

            using (var input = Console.OpenStandardInput())
            using (var stream = new InMemoryRandomAccessStream()) {
                using (var writer = new DataWriter(stream)) {
                    var buffer = new byte[65536];
                    int read;
                    int total = 0;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                        total += read;
                        // Checked before writing, so nothing past the limit is buffered; exactly
                        // 33554432 bytes is still accepted.
                        if (total > MaxInputBytes) {
                            return 3;
                        }
                        // WriteBytes writes the whole array, so a short final read is trimmed to
                        // its valid bytes.
                        writer.WriteBytes(read == buffer.Length ? buffer : buffer.Take(read).ToArray());
                    }
                    writer.StoreAsync().AsTask().GetAwaiter().GetResult();
                    // Detach so disposing the writer leaves the stream open; it is still read
                    // below.
                    writer.DetachStream();
                }

                // Writing left the position at the end; the decoder must start reading at byte 0.
                stream.Seek(0);
                var decoder = BitmapDecoder.CreateAsync(stream).AsTask().GetAwaiter().GetResult();
                // Checked before decoding pixels, so oversized images are never fully decoded.
                if (decoder.PixelWidth > OcrEngine.MaxImageDimension ||
                    decoder.PixelHeight > OcrEngine.MaxImageDimension) {
                    return 4;
                }

                var bitmap = decoder.GetSoftwareBitmapAsync(
                    BitmapPixelFormat.Bgra8,
                    BitmapAlphaMode.Premultiplied).AsTask().GetAwaiter().GetResult();

                try {
                    var result = engine.RecognizeAsync(bitmap).AsTask().GetAwaiter().GetResult();
                    // Lines without words are dropped because Min and Max throw on an empty
                    // sequence.
                    var elements = result.Lines
                        .Where(l => l.Words.Count > 0)
                        .Select(l => new {
                            text = l.Text,
                            x = l.Words.Min(w => w.BoundingRect.X),
                            y = l.Words.Min(w => w.BoundingRect.Y),
                            right = l.Words.Max(w => w.BoundingRect.X + w.BoundingRect.Width),
                            bottom = l.Words.Max(w => w.BoundingRect.Y + w.BoundingRect.Height)
                        })
                        .ToArray();
                    var json = new JavaScriptSerializer().Serialize(elements);
                    var jsonBytes = System.Text.Encoding.UTF8.GetBytes(json);
                    // Raw UTF-8 bytes bypass the console's code page, so non-ASCII text stays
                    // intact.
                    Console.OpenStandardOutput().Write(jsonBytes, 0, jsonBytes.Length);
                } finally {
                    if (bitmap != null) {
                        bitmap.Dispose();
                    }
                }
            }
            return 0;
        } catch (Exception e) {
            Console.Error.WriteLine(e.GetType().Name);
            return 1;
        }
    }
}
