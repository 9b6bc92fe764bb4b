using System.Diagnostics;
using System.Net.Http.Json;

namespace GalnoNix.Helper;

/// <summary>
/// One signaling helper per user. Two of them would compete for the same ports.
/// </summary>
public static class SingleInstance
{
    public const string InstanceFile = "instance";

    /// <summary>Exit when no running instance answers or one answers at least as new; otherwise the others are stopped.</summary>
    public sealed record Decision(bool Exit, bool StopOthers);

    public static Decision Decide(Version me, int otherProcesses, IEnumerable<Version> answering)
    {
        // No other process with this name, so nobody is asked and this copy starts.
        if (otherProcesses == 0) return new(Exit: false, StopOthers: false);
        var versions = answering.Select(Norm).ToList();
        return versions.Count == 0 || versions.Any(v => v >= Norm(me))
            ? new(Exit: true, StopOthers: false)
            : new(Exit: false, StopOthers: true);
    }

    // Missing build or revision parts (-1) count as 0.
    private static Version Norm(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

    public static List<Process> Others()
    {
        var self = Process.GetCurrentProcess();
        // Matches any copy started under the same process name, wherever its file lives.
        return Process.GetProcessesByName(self.ProcessName)
            .Where(p =>
                p.Id != self.Id &&
                // Sessions are compared only on Windows.
                (!OperatingSystem.IsWindows() || p.SessionId == self.SessionId))
            .ToList();
    }

    public static string InstanceLine(int pid, int port, Version v) => $"{pid} {port} {v}";

    /// <summary>
    /// Reads a line written by <see cref="InstanceLine"/>. The version counts only when its process is alive
    /// and its port is listening; otherwise, or when the line is malformed, null.
    /// </summary>
    public static Version? FromInstanceFile(string text, Func<int, bool> alive, Func<int, bool> listening)
    {
        // Fields are separated by single spaces, e.g. "4312 8443 1.4.2"; a doubled space yields an
        // empty field and a malformed line.
        var f = text.Trim().Split(' ');
        if (f.Length != 3 || !int.TryParse(f[0], out var pid) || !int.TryParse(f[1], out var port)
            || !Version.TryParse(f[2], out var v))
            return null;
        // A file left by a crashed run or naming a reused pid is rejected unless the port also
        // accepts a connection.
        return alive(pid) && listening(port) ? v : null;
    }

    /// <summary>
    /// Versions of running instances: first from the instance file in the data directory, otherwise by asking
    /// the given ports.
    /// </summary>
    public static List<Version> Answering(string dataDir, IEnumerable<int> ports)
    {
        var file = Path.Combine(dataDir, InstanceFile);
        if (File.Exists(file))
        {
            string text;
            // An unreadable file counts as empty and falls through to asking the ports.
            try { text = File.ReadAllText(file); } catch (IOException) { text = ""; }
            if (FromInstanceFile(text, Alive, Listening) is { } v)
                return [v];
        }
        return Answering(ports);
    }

    private static bool Alive(int pid)
    {
        try { using var p = Process.GetProcessById(pid); return !p.HasExited; }
        catch (Exception) { return false; }
    }

    private static bool Listening(int port)
    {
        try
        {
            using var c = new System.Net.Sockets.TcpClient();
            // A connect that has not completed within 2 s counts as not listening.
            return c.ConnectAsync(System.Net.IPAddress.Loopback, port).Wait(TimeSpan.FromSeconds(2)) && c.Connected;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// The helper's certificate comes from its own local root, which need not be trusted here; the requests
    /// go to loopback only.
    /// </summary>
    public static List<Version> Answering(IEnumerable<int> ports)
    {
        using var h = new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true };
        // Each port may take up to 2 s, so the total grows with the number of ports.
        using var http = new HttpClient(h) { Timeout = TimeSpan.FromSeconds(2) };
        var found = new List<Version>();
        foreach (var port in ports)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, $"https://127.0.0.1:{port}/v1/hello");
                // A port that does not answer with success is held by something else; the next port is tried.
                req.Headers.Add("Origin", "https://127.0.0.1");
                using var r = http.Send(req);
                if (!r.IsSuccessStatusCode) continue;
                var hello = r.Content.ReadFromJsonAsync<Hello>().GetAwaiter().GetResult();
                // A success answer from another product, or one with an unparsable version, is
                // skipped.
                if (hello?.client == HelperHost.Name && Version.TryParse(hello.version, out var v))
                    found.Add(v);
            }
            catch (Exception) { }
        }
        return found;
    }

    /// <summary>Log line of a start that leaves to the running instance.</summary>
    public static string ExitLine(bool fromScheme, bool shown) =>
        "TintaSign already runs" + (fromScheme ? " (started from tintasign://)" : "") +
        (shown ? " – its window is shown," : " – running instance did not answer show – older build? (install.command stops it),") +
        " this copy exits";

    public static void Stop(IEnumerable<Process> others, Action<string> log)
    {
        foreach (var p in others)
        {
            // A failure on one process is logged, and the remaining processes are still stopped.
            try { p.Kill(); p.WaitForExit(5000); log($"stopped older TintaSign (pid {p.Id})"); }
            catch (Exception e) { log($"older TintaSign (pid {p.Id}) not stopped: {e.Message}"); }
        }
    }

    /// <summary>
    /// A field missing from the JSON leaves its property null, which fails the check on client or
    /// version.
    /// </summary>
    private sealed record Hello(string client, string version);
}
