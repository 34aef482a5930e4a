/*
 * Runs OCR in a child process that talks one line per message over stdin and stdout. The helper
 * first sends a JSON ready line, then answers each base64 PNG line with one JSON line of text
 * lines and word boxes. A one-slot semaphore serializes calls so that requests and replies never
 * interleave. Any failure kills the process so that the next call starts a fresh one.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace AstralAssistant;

public sealed class WindowsOcr : IDisposable
{
    private readonly SemaphoreSlim gate = new(1, 1);
    private Process? worker;
    private bool disposed;

    public async Task<OcrFrame> ReadAsync(byte[] png)
    {
        await gate.WaitAsync();
        try
        {
            if (disposed) throw new ObjectDisposedException(nameof(WindowsOcr));
            // Started on first use and restarted whenever it has exited.
            if (worker == null || worker.HasExited)
            {
                Reset();
                worker = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "OcrWorker.exe"))
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    StandardInputEncoding = new System.Text.UTF8Encoding(false),
                    StandardOutputEncoding = new System.Text.UTF8Encoding(false),
                }) ?? throw new InvalidOperationException("无法启动本地文字识别");
                // A closed pipe reads as null and becomes "{}", which fails the ready check.
                using var ready = JsonDocument.Parse(await worker.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(8)) ?? "{}");
                if (!ready.RootElement.TryGetProperty("ready", out var readyFlag) || !readyFlag.GetBoolean())
                    throw new InvalidOperationException(ready.RootElement.TryGetProperty("error", out var err) ? err.GetString() : "本地文字识别未就绪");
            }
            await worker.StandardInput.WriteLineAsync(Convert.ToBase64String(png));
            // Flushing is needed because the reply is awaited next.
            await worker.StandardInput.FlushAsync();
            using var doc = JsonDocument.Parse(await worker.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(8)) ?? "{}");
            if (doc.RootElement.TryGetProperty("error", out var error)) throw new InvalidOperationException(error.GetString());
            var lines = new List<OcrLine>();
            foreach (var item in doc.RootElement.GetProperty("lines").EnumerateArray())
            {
                lines.Add(new OcrLine(item.GetProperty("text").GetString() ?? "",
                    item.GetProperty("words").EnumerateArray().Select(w => new OcrWord(
                        w.GetProperty("text").GetString() ?? "",
                        w.GetProperty("x").GetDouble(),
                        w.GetProperty("y").GetDouble(),
                        w.GetProperty("width").GetDouble(),
                        w.GetProperty("height").GetDouble())).ToList()));
            }
            return new OcrFrame(lines);
        }
        catch (TimeoutException)
        {
            // Killing the helper keeps a late reply from being read as the answer to the next
            // request.
            Reset();
            throw new InvalidOperationException("识别用时较长，已停止本次识别，请稍后再试。");
        }
        catch
        {
            // Other errors, including a malformed reply, also discard the helper before the
            // original exception propagates.
            Reset();
            throw;
        }
        finally
        {
            if (disposed) Reset();
            gate.Release();
        }
    }

    private void Reset()
    {
        if (worker != null)
        {
            // The helper may exit between the check and Kill, so errors here are ignored.
            try { if (!worker.HasExited) worker.Kill(); } catch { }
            worker.Dispose();
            worker = null;
        }
    }

    public void Dispose()
    {
        // Set first so that later ReadAsync calls throw ObjectDisposedException instead of
        // starting a new helper. A running call holds the gate and resets the helper as it ends.
        disposed = true;
        if (!gate.Wait(0)) return;
        Reset();
        gate.Release();
    }
}
