using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;

namespace GalnoNix.Helper;

/// <summary>
/// A second start hands its command over instead of starting a copy: the running instance has the window.
/// </summary>
public static class ShowSignal
{
    public const string Request = "show";

    // Longer than any command TintaSign sends; it bounds what an unknown peer may write into the pipe.
    private const int MaxLine = 32;

    /// <summary>
    /// A short pipe name derived from the full data directory and, on Windows, the session id, so that
    /// instances with different data directories or sessions do not meet.
    /// </summary>
    public static string PipeName(string dataDir)
    {
        // Trimming the trailing separator makes "/data" and "/data/" give the same name.
        var scope = Path.GetFullPath(dataDir).TrimEnd(Path.DirectorySeparatorChar)
            + (OperatingSystem.IsWindows() ? "|" + Process.GetCurrentProcess().SessionId : "");
        var bytes = Encoding.UTF8.GetBytes(scope);
        // 16 hex digits keep 64 bits of the SHA-256 digest, so the name is always 26 characters:
        // "tintasign-" plus 16 lowercase hex digits.
        var digest = Convert.ToHexString(SHA256.HashData(bytes))[..16].ToLowerInvariant();
        return "tintasign-" + digest;
    }

    /// <summary>Retries every 50 ms until the running instance confirms or the timeout runs out.</summary>
    public static bool Send(string pipeName, TimeSpan timeout)
    {
        var stop = DateTime.UtcNow + timeout;
        for (;;)
        {
            // Each attempt is given only the time still left.
            var left = stop - DateTime.UtcNow;
            if (left <= TimeSpan.Zero) return false;
            if (SendOnce(pipeName, left)) return true;
            Thread.Sleep(50);
        }
    }

    private static bool SendOnce(string pipeName, TimeSpan timeout)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut,
                PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            // The cast is floored at 1 ms, so a remainder below 1 ms is not passed as 0.
            client.Connect((int)Math.Max(1, timeout.TotalMilliseconds));
            using var cts = new CancellationTokenSource(timeout);
            client.WriteAsync(Encoding.ASCII.GetBytes(Request + "\n"), cts.Token).AsTask().GetAwaiter().GetResult();
            // Any other answer, including "no" or a closed pipe, counts as a failed attempt and is
            // retried.
            return ReadLine(client, cts.Token).GetAwaiter().GetResult() == "ok";
        }
        catch (Exception) { return false; }
    }

    /// <summary>Runs for the whole life of the process; each command is a separate connection.</summary>
    public static IDisposable Listen(string pipeName, Action onShow, Action<string> log)
    {
        // Outside Windows the pipe is a socket file in the temp folder that an unclean exit leaves behind.
        if (!OperatingSystem.IsWindows())
        {
            // Deleting the file lets the server take the name again; a missing file is ignored.
            try { File.Delete(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName)); } catch (Exception) { }
        }
        var cts = new CancellationTokenSource();
        var loop = Task.Run(async () =>
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    // One server instance at a time: a client that arrives while a command is
                    // being answered waits or retries.
                    await using var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1,
                        PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(cts.Token);
                    using var one = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
                    // A peer that connects and stays silent holds the loop for at most 2 s.
                    one.CancelAfter(TimeSpan.FromSeconds(2));
                    var ok = await ReadLine(server, one.Token) == Request;
                    // onShow runs on this thread-pool thread, before the reply is written.
                    if (ok) onShow();
                    await server.WriteAsync(Encoding.ASCII.GetBytes(ok ? "ok\n" : "no\n"), one.Token);
                    await server.FlushAsync(one.Token);
                }
                catch (OperationCanceledException) when (cts.IsCancellationRequested) { break; }
                catch (Exception e)
                {
                    if (cts.IsCancellationRequested) break;
                    log($"show signal: {e.GetType().Name}: {e.Message}");
                    // The pause keeps a repeating failure from spinning and flooding the log.
                    try { await Task.Delay(500, cts.Token); } catch (OperationCanceledException) { break; }
                }
            }
        });
        return new Stopper(cts, loop);
    }

    /// <summary>A newline, the end of the stream or <see cref="MaxLine"/> bytes end the line.</summary>
    private static async Task<string> ReadLine(Stream s, CancellationToken ct)
    {
        var buf = new byte[MaxLine];
        var n = 0;
        while (n < MaxLine && await s.ReadAsync(buf.AsMemory(n, 1), ct) != 0 && buf[n] != (byte)'\n') n++;
        // Trim also drops a trailing '\r', so "show\r\n" matches.
        return Encoding.ASCII.GetString(buf, 0, n).Trim();
    }

    private sealed class Stopper(CancellationTokenSource cts, Task loop) : IDisposable
    {
        public void Dispose()
        {
            cts.Cancel();
            // Waits at most 2 s for the loop; a fault or the timeout is ignored.
            try { loop.Wait(TimeSpan.FromSeconds(2)); } catch (Exception) { }
            cts.Dispose();
        }
    }
}
