// Stand-in for the Windows-only Windows.Media.Ocr engine: Debian's tesseract program does the
// recognition. Its installed languages give the engines (eng as en, ara as ar, others under their
// own name), and its TSV output gives the lines, the words and their boxes in the bitmap's pixels.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;

namespace Windows.Media.Ocr {
    public sealed class OcrWord {
        internal OcrWord(string text, Rect boundingRect) { Text = text; BoundingRect = boundingRect; }
        public string Text { get; }
        public Rect BoundingRect { get; }
    }

    public sealed class OcrLine {
        internal OcrLine(IReadOnlyList<OcrWord> words) { Words = words; }
        public IReadOnlyList<OcrWord> Words { get; }
    }

    public sealed class OcrResult {
        internal OcrResult(IReadOnlyList<OcrLine> lines) { Lines = lines; }
        public IReadOnlyList<OcrLine> Lines { get; }
    }

    public sealed class OcrEngine {
        static readonly Dictionary<string, string> Tags = new Dictionary<string, string> { { "eng", "en" }, { "ara", "ar" } };
        readonly string code;

        OcrEngine(string code, Language language) { this.code = code; RecognizerLanguage = language; }

        /// <summary>The longest side, in pixels, that this stand-in hands to tesseract.</summary>
        public static uint MaxImageDimension { get { return 10000; } }

        public Language RecognizerLanguage { get; }

        public static IReadOnlyList<Language> AvailableRecognizerLanguages {
            get { return Codes().Select(c => new Language(Tags.ContainsKey(c) ? Tags[c] : c)).ToList(); }
        }

        public static OcrEngine TryCreateFromLanguage(Language language) {
            var code = Codes().FirstOrDefault(c => string.Equals(Tags.ContainsKey(c) ? Tags[c] : c,
                language.LanguageTag, StringComparison.OrdinalIgnoreCase));
            return code == null ? null : new OcrEngine(code, language);
        }

        public Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) {
            var image = Path.GetTempFileName();
            try {
                bitmap.Bitmap.Save(image, System.Drawing.Imaging.ImageFormat.Png);
                var lines = new List<OcrLine>();
                // TSV columns: level, page, block, paragraph, line, word, left, top, width, height,
                // confidence, text; level 5 rows are words, and a new line key starts a new line.
                string key = null;
                List<OcrWord> words = null;
                foreach (var row in Tesseract(image, "stdout", "-l", code, "tsv").Skip(1).Select(r => r.Split('\t'))) {
                    if (row.Length < 12 || row[0] != "5") continue;
                    var rowKey = string.Join(",", row, 1, 4);
                    if (rowKey != key) { key = rowKey; words = new List<OcrWord>(); lines.Add(new OcrLine(words)); }
                    words.Add(new OcrWord(row[11], new Rect(int.Parse(row[6]), int.Parse(row[7]),
                        int.Parse(row[8]), int.Parse(row[9]))));
                }
                return Task.FromResult(new OcrResult(lines));
            } finally {
                File.Delete(image);
            }
        }

        static IEnumerable<string> Codes() {
            // The first line of --list-langs names the data folder; each further line is a language.
            return Tesseract("--list-langs").Skip(1).Where(l => l.Length > 0);
        }

        static string[] Tesseract(params string[] arguments) {
            var start = new ProcessStartInfo("tesseract", string.Join(" ", arguments.Select(a => "\"" + a + "\""))) {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8
            };
            // tesseract's OpenMP threads wait on each other on small machines and run several
            // times slower than one thread.
            start.EnvironmentVariables["OMP_THREAD_LIMIT"] = "1";
            using (var process = Process.Start(start)) {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new IOException("tesseract: " + error.Result.Trim());
                return output.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
            }
        }
    }
}
