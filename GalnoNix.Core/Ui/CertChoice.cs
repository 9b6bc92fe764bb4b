/*
 * Splits certificate options into selectable rows and rows shown with the reason they cannot be
 * used. The last used certificate is put first among the selectable rows and becomes the default.
 */
namespace GalnoNix.Core.Ui;

public static class CertChoice
{
    public static string Until(DateTimeOffset notAfter) => $"velja do {notAfter.Month}. {notAfter.Year}";

    public static (IReadOnlyList<CertRow> Suitable, IReadOnlyList<CertRow> Unsuitable, string? DefaultId) Build(
        IEnumerable<CertOption> options, string? lastUsedId)
    {
        var all = options.ToList();
        // OrderByDescending on a bool is stable, so the last used certificate moves first and the
        // others keep their input order.
        var suitable = all.Where(o => o.Unsuitable == null)
            .OrderByDescending(o => o.Id == lastUsedId)
            .Select(o => new CertRow(o.Id, o.Name, $"{o.Issuer} · {Until(o.NotAfter)}", o.Kind, o.Id == lastUsedId, null))
            .ToList();
        var unsuitable = all.Where(o => o.Unsuitable != null)
            .Select(o => new CertRow(o.Id, o.Name, $"{o.Issuer} · {Until(o.NotAfter)}", o.Kind, false, o.Unsuitable!))
            .ToList();
        // The default is null when no option is suitable.
        return (suitable, unsuitable, suitable.FirstOrDefault()?.Id);
    }
}
