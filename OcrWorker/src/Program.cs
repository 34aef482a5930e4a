/*
 * Runs a line-based request and response loop over standard input and output. Run first writes one
 * status JSON line saying whether a Simplified Chinese engine exists, then reads base64 images one
 * per line, decodes each to a bitmap, recognizes it and writes one JSON line of text, lines and
 * word boxes, or an error. A failing request only produces an error line, while an exception
 * outside the loop ends the process with exit code 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

internal static class OcrWorker
{
    /// <summary>
    /// Raising the limit to 24,000,000 characters lets large results with many word boxes serialize
    /// instead of throwing.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer
    {
        MaxJsonLength = 24 * 1000 * 1000
    };

    public static int Main(string[] args)
    {
        // Passing false omits the byte-order mark, so the first output line starts directly with
        // JSON.
        Console.InputEncoding = new UTF8Encoding(false);
        Console.OutputEncoding = new UTF8Encoding(false);

        try
        {
            Run().GetAwaiter().GetResult();
            return 0;
        }
        catch (Exception exc)
        {
            Console.WriteLine(Json.Serialize(new { error = exc.Message }));
            return 1;
        }
    }

    private static async Task Run()
    {
        var engine = OcrEngine.TryCreateFromLanguage(new Language("zh-Hans"));
        Console.WriteLine(Json.Serialize(new
        {
            ready = engine != null,
            languages = OcrEngine.AvailableRecognizerLanguages.Select(l => l.LanguageTag).ToArray(),
            error = engine == null ? "Windows尚未安装简体中文文字识别组件。" : null
        }));

        // With no engine the loop never runs, and Main still returns 0 after the status line.
        while (engine != null)
        {
            string request = Console.ReadLine();
            // ReadLine returns null at end of input, the only normal way out of the loop.
            if (request == null) break;
            try
            {
                byte[] bytes = Convert.FromBase64String(request);
                // The size is checked on the decoded bytes, so 16,000,001 bytes is rejected.
                if (bytes.Length > 16000000) throw new InvalidOperationException("图片过大");
                using (var memory = new MemoryStream(bytes))
                using (var stream = memory.AsRandomAccessStream())
                {
                    var decoder = await BitmapDecoder.CreateAsync(stream);
                    using (var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied))
                    {
                        var result = await engine.RecognizeAsync(bitmap);
                        Console.WriteLine(Json.Serialize(new
                        {
                            text = result.Text,
                            lines = result.Lines.Select(l => new
                            {
                                text = l.Text,
                                words = l.Words.Select(w => new
                                {
                                    text = w.Text,
                                    x = w.BoundingRect.X,
                                    y = w.BoundingRect.Y,
                                    width = w.BoundingRect.Width,
                                    height = w.BoundingRect.Height
                                }).ToArray()
                            }).ToArray()
                        }));
                    }
                }
            }
            catch (Exception exc)
            {
                // Every input line gets exactly one output line, even when it fails.
                Console.WriteLine(Json.Serialize(new { error = exc.Message }));
            }
        }
    }
}
