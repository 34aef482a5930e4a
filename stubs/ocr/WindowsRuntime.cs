/*
 * Stand-in for the parts of Windows' OCR engine (WinRT) that OcrWorker calls, for building and
 * running the worker away from Windows (under Mono). It is not Windows' engine: the image bytes are
 * handed unchanged to Debian's tesseract with the chi_sim language, and its TSV output becomes the
 * lines and word boxes that Windows.Media.Ocr reports. Without tesseract or the requested language,
 * TryCreateFromLanguage returns null, as Windows does when the language pack is missing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public struct Rect
    {
        public Rect(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
        public double X { get; }
        public double Y { get; }
        public double Width { get; }
        public double Height { get; }
    }
}

namespace Windows.Globalization
{
    public sealed class Language
    {
        public Language(string languageTag) { LanguageTag = languageTag; }
        public string LanguageTag { get; }
    }
}

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStream : IDisposable { }

    /// <summary>Holds the whole stream's bytes; the decoder reads them from here.</summary>
    internal sealed class BufferedRandomAccessStream : IRandomAccessStream
    {
        internal BufferedRandomAccessStream(byte[] bytes) { Bytes = bytes; }
        internal byte[] Bytes { get; }
        public void Dispose() { }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static global::Windows.Storage.Streams.IRandomAccessStream AsRandomAccessStream(this Stream stream)
        {
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return new global::Windows.Storage.Streams.BufferedRandomAccessStream(copy.ToArray());
            }
        }
    }
}

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Bgra8 }
    public enum BitmapAlphaMode { Premultiplied }

    /// <summary>Keeps the encoded image: tesseract decodes PNG, JPEG and BMP itself.</summary>
    public sealed class SoftwareBitmap : IDisposable
    {
        internal SoftwareBitmap(byte[] encoded) { Encoded = encoded; }
        internal byte[] Encoded { get; }
        public void Dispose() { }
    }

    public sealed class BitmapDecoder
    {
        private readonly byte[] encoded;
        private BitmapDecoder(byte[] bytes) { encoded = bytes; }

        public static Task<BitmapDecoder> CreateAsync(Windows.Storage.Streams.IRandomAccessStream stream) =>
            Task.FromResult(new BitmapDecoder(((Windows.Storage.Streams.BufferedRandomAccessStream)stream).Bytes));

        public Task<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat format, BitmapAlphaMode alpha) =>
            Task.FromResult(new SoftwareBitmap(encoded));
    }
}

namespace Windows.Media.Ocr
{
    using Windows.Foundation;
    using Windows.Globalization;
    using Windows.Graphics.Imaging;

    public sealed class OcrWord
    {
        internal OcrWord(string text, Rect box) { Text = text; BoundingRect = box; }
        public string Text { get; }
        public Rect BoundingRect { get; }
    }

    public sealed class OcrLine
    {
        internal OcrLine(IReadOnlyList<OcrWord> words) { Words = words; Text = string.Join(" ", words.Select(w => w.Text)); }
        public string Text { get; }
        public IReadOnlyList<OcrWord> Words { get; }
    }

    public sealed class OcrResult
    {
        internal OcrResult(IReadOnlyList<OcrLine> lines) { Lines = lines; Text = string.Join("\n", lines.Select(l => l.Text)); }
        public string Text { get; }
        public IReadOnlyList<OcrLine> Lines { get; }
    }

    public sealed class OcrEngine
    {
        /// <summary>Language tags and the tesseract language data that reads them.</summary>
        private static readonly Dictionary<string, string> Tessdata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "zh-Hans", "chi_sim" }, { "zh-Hant", "chi_tra" }, { "en", "eng" }, { "ja", "jpn" }, { "ko", "kor" }
        };
        private readonly string language;
        private OcrEngine(string tessdata) { language = tessdata; }

        public static IReadOnlyList<Language> AvailableRecognizerLanguages =>
            Installed().Select(code => new Language(Tessdata.FirstOrDefault(p => p.Value == code).Key ?? code)).ToList();

        public static OcrEngine TryCreateFromLanguage(Language language)
        {
            string code;
            return Tessdata.TryGetValue(language.LanguageTag, out code) && Installed().Contains(code) ? new OcrEngine(code) : null;
        }

        /// <summary>The language data tesseract lists, or none when tesseract is not installed.</summary>
        private static List<string> Installed()
        {
            try
            {
                // The first line of --list-langs is a heading naming the tessdata folder.
                return Tesseract("--list-langs").Split('\n').Skip(1).Select(l => l.Trim()).Where(l => l.Length > 0 && l != "osd").ToList();
            }
            catch (Exception) { return new List<string>(); }
        }

        private static string Tesseract(string arguments)
        {
            var start = new ProcessStartInfo("tesseract", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = new UTF8Encoding(false)
            };
            using (var process = Process.Start(start))
            {
                var errors = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException("tesseract: " + errors.Result.Trim());
                return output;
            }
        }

        public Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) => Task.Run(() =>
        {
            string image = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(image, bitmap.Encoded);
                // Page mode 11 (sparse text) keeps lone UI text, such as a pick title, that the
                // default mode drops. TSV columns: level, page, block, paragraph, line, word, left,
                // top, width, height, confidence, text. Level 5 rows are words; a line is the words
                // sharing the first five numbers.
                var words = Tesseract("\"" + image + "\" stdout -l " + language + " --psm 11 tsv").Split('\n').Skip(1)
                    .Select(row => row.TrimEnd('\r').Split('\t'))
                    .Where(f => f.Length == 12 && f[0] == "5" && f[11].Trim().Length > 0);
                var lines = words.GroupBy(f => string.Join(".", f.Skip(1).Take(4)))
                    .Select(line => (IReadOnlyList<OcrWord>)line.Select(f => new OcrWord(f[11].Trim(), new Rect(
                        Number(f[6]), Number(f[7]), Number(f[8]), Number(f[9])))).ToList())
                    .Select(line => new OcrLine(line)).ToList();
                return new OcrResult(lines);
            }
            finally { File.Delete(image); }
        });

        private static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);
    }
}
