namespace GalnoNix.Helper;

/// <summary>Confirmation wording the host builds itself.</summary>
public static class ConfirmText
{
    /// <summary>The label of a batch, with the Slovene noun form picked by the last two digits:
    /// 1 dokument, 2 dokumenta, 3 and 4 dokumenti, else dokumentov.</summary>
    public static string Count(int n) => n + " " + (n % 100) switch
    {
        1 => "dokument",
        2 => "dokumenta",
        3 or 4 => "dokumenti",
        _ => "dokumentov",
    };
}
