using System.Diagnostics;
using GalnoNix.Core;

namespace GalnoNix.Helper;

/// <summary>
/// Stops processes of a pre-rename version of the helper (<c>galnonix-helper</c>). A signaling port that is
/// still taken would send TintaSign to another port.
/// </summary>
public static class LegacyProcess
{
    /// <summary>
    /// Kill only requests the end; each process gets up to 5 s to exit before the next one is
    /// handled.
    /// </summary>
    public static void Stop(Action<string> log)
    {
        foreach (var p in Process.GetProcessesByName(Brand.LegacyProcessName))
        {
            try
            {
                p.Kill();
                p.WaitForExit(5000);
                log($"stopped old GalnoNix Helper (pid {p.Id})");
            }
            catch (Exception e)
            {
                log($"old GalnoNix Helper (pid {p.Id}) not stopped: {e.Message}");
            }
            finally { p.Dispose(); }
        }
    }
}
