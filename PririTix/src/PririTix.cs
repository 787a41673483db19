/*
 * Picks at most one OCR engine for English and one for Arabic, reads a size-capped image from
 * standard input, decodes and downscales it, runs every engine on the same bitmap, and prints the
 * result as JSON. Main checks the single argument and builds the engines once. It then either
 * lists their language tags or calls Read, which calls Input. Exit codes: 2 for bad arguments, 3
 * for no engine, 4 for rejected input, and 5 for any other failure, which also writes the
 * exception type and HRESULT to standard error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

internal static class PririTix {
    /// <summary>
    /// The check runs before each write, so exactly 12 MiB is accepted and one more byte throws.
    /// </summary>
    const int ByteLimit = 12 * 1024 * 1024;
    /// <summary>
    /// The count runs across all lines of one engine's result and starts again for each engine.
    /// </summary>
    const int WordLimit = 3500;
    static List<OcrEngine> Engines() {
        var all = OcrEngine.AvailableRecognizerLanguages;
        var chosen = new List<Language>();
        foreach (var prefix in new[] { "en", "ar" }) {
            // Only the primary subtag is compared, so "en-US" matches "en", and the first match
            // wins.
            var found = all.FirstOrDefault(l => l.LanguageTag.Split('-')[0].Equals(
                prefix, StringComparison.OrdinalIgnoreCase));
            if (found != null) chosen.Add(found);
        }
        // When neither language is installed, the first available recognizer is used; an empty
        // list leads Main to exit code 3.
        if (chosen.Count == 0) chosen.AddRange(all.Take(1));
        return chosen.Select(OcrEngine.TryCreateFromLanguage).Where(e => e != null).ToList();
    }

    static MemoryStream Input() {
        var output = new MemoryStream();
        var buffer = new byte[64 * 1024];
        using (var input = Console.OpenStandardInput()) {
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) != 0) {
                if (output.Length + read > ByteLimit) throw new InvalidDataException();
                output.Write(buffer, 0, read);
            }
        }
        if (output.Length < 12) throw new InvalidDataException();
        // Rewinds so the decoder starts reading at the first byte.
        output.Position = 0;
        return output;
    }

    static async Task<object> Read(string mode, List<OcrEngine> engines) {
        using (var input = Input())
        using (var stream = input.AsRandomAccessStream()) {
            // Windows decodes PNG/JPEG natively and, for JPEG, applies EXIF rotation.
            var decoder = mode == "png"
                ? await BitmapDecoder.CreateAsync(BitmapDecoder.PngDecoderId, stream)
                : await BitmapDecoder.CreateAsync(BitmapDecoder.JpegDecoderId, stream);
            uint width = decoder.PixelWidth, height = decoder.PixelHeight;
            // A 7000x7000 image passes the side checks but has 49,000,000 pixels, so it is
            // rejected.
            if (width == 0 || height == 0 || width > 20000 || height > 20000
                || (long)width * height > 42000000L) throw new InvalidDataException();
            // The longer side is shrunk to the smaller of 3200 and the engine maximum, and the
            // image is never enlarged; with a 3200 limit, 6400x4000 gets 0.5 and becomes
            // 3200x2000.
            double scale = Math.Min(1.0, Math.Min(3200.0, OcrEngine.MaxImageDimension)
                / Math.Max(width, height));
            var transform = new BitmapTransform {
                ScaledWidth = (uint)Math.Max(1, Math.Round(scale * width)),
                ScaledHeight = (uint)Math.Max(1, Math.Round(scale * height))
            };
            using (var bitmap = await decoder.GetSoftwareBitmapAsync(
                BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, transform,
                ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage)) {
                var variants = new List<object>();
                foreach (var engine in engines) {
                    try {
                        var result = await engine.RecognizeAsync(bitmap);
                        var variant = new List<object>();
                        int wordCount = 0;
                        foreach (var line in result.Lines) {
                            var lineWords = new List<object>();
                            foreach (var word in line.Words) {
                                // At the cap the current line keeps its words so far, and the
                                // outer loop stops too.
                                if (wordCount >= WordLimit) break;
                                var box = word.BoundingRect;
                                var text = word.Text;
                                // Truncation comes before the empty check, so only words that are
                                // empty to begin with are skipped.
                                if (text.Length > 128) text = text.Substring(0, 128);
                                if (text.Length == 0) continue;
                                // Each word is [text, x, y, width, height] in pixels of the scaled
                                // bitmap; the casts truncate, and width and height are at least 1.
                                lineWords.Add(new object[] { text, (int)box.X, (int)box.Y,
                                    Math.Max(1, (int)box.Width), Math.Max(1, (int)box.Height) });
                                wordCount++;
                            }
                            if (lineWords.Count > 0) variant.Add(lineWords);
                            if (wordCount >= WordLimit) break;
                        }
                        variants.Add(new { lang = engine.RecognizerLanguage.LanguageTag,
                            lines = variant, truncated = wordCount >= WordLimit });
                    } catch (Exception engineError) {
                        // Logging and skipping one engine's failure lets the other language still
                        // report.
                        Console.Error.WriteLine(engineError.GetType().Name + " "
                            + engineError.HResult.ToString("X8"));
                    }
                }
                // This happens only when every engine failed; Main turns it into exit code 5.
                if (variants.Count == 0) throw new InvalidOperationException();
                return variants;
            }
        }
    }

    [MTAThread]
    public static int Main(string[] args) {
        try {
            if (args.Length != 1 || !new[] { "languages", "png", "jpeg" }.Contains(args[0])) return 2;
            var engines = Engines();
            if (engines.Count == 0) return 3;
            object output;
            if (args[0] == "languages") output = engines.Select(e => e.RecognizerLanguage.LanguageTag).ToArray();
            else output = Read(args[0], engines).GetAwaiter().GetResult();
            // Serialize throws past 4 Mi characters, which ends in exit code 5.
            var serializer = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
            // UTF-8 without a byte-order mark keeps Arabic text intact and starts the output
            // directly with JSON.
            Console.OutputEncoding = new System.Text.UTF8Encoding(false);
            Console.Write(serializer.Serialize(output));
            return 0;
        } catch (InvalidDataException) {
            return 4;
        } catch (Exception error) {
            Console.Error.WriteLine(error.GetType().Name + " " + error.HResult.ToString("X8"));
            return 5;
        }
    }
}
