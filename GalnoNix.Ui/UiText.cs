/*
 * Holds the Slovene wording for the signing dialog and the background status window: pairing,
 * certificate choice, signing progress, results, errors, PIN prompts and menu items. Most entries
 * are fixed strings. A few methods build text from a count or a host name. The PIN messages get
 * the right Slovene plural of "poskus" from Poskus. StatusLead chooses its wording by operating
 * system, and Outcome turns a SignOutcome into a short label.
 */
namespace GalnoNix.Ui;

using System;
using GalnoNix.Core.Ui;

/// <summary>Slovene wording for the signing dialog.</summary>
public static class UiText
{
    public const string PairLead = "Ta stran želi uporabljati TintaSign.";
    public const string PairWarn = "Dovolite samo, če ste stran odprli sami in naslov zgoraj poznate.";
    public static readonly string[] PairBullets =
    [
        "Stran bo lahko zahtevala podpis dokumentov z vašim certifikatom.",
        "Vsak podpis boste potrdili posebej, v tem oknu.",
        "Dovoljenje lahko kadar koli odstranite v meniju TintaSign.",
    ];

    public const string SignWith = "PODPIŠEM S CERTIFIKATOM";
    public const string SameAsPage = "· enak kot na strani";
    public const string LastUsed = "Zadnjič uporabljen na tej strani";
    /// <summary>
    /// The count goes inside the parentheses as it is, so the heading wording stays the same for
    /// any n.
    /// </summary>
    public static string Unsuitable(int n) => $"Neustrezni certifikati ({n})";

    public const string Signing = "Podpisujem…";
    public const string KeepCard = "Ne odstranjujte kartice.";
    public static readonly string[] SigningSteps = ["Potrjeno", "Kartica podpisuje", "Podpis gre nazaj na stran"];

    public const string Done = "Dokument je podpisan";
    public const string DoneClose = "Okno se zapre samo.";
    public const string Sent = "Podpis poslan strani";
    public const string SentBody = "Stran še ni sporočila, ali je dokument shranjen. Preverite ga na strani.";
    public const string CardTitle = "Kartica je bila odstranjena";
    public const string CardBody = "Dokument ni podpisan. Vstavite kartico in poskusite znova na strani.";
    public const string RevokedTitle = "Certifikat je preklican. Podpis ni mogoč.";
    public const string RevokedBody = "Izdajatelj je certifikat preklical. Izberite drug certifikat ali se obrnite na izdajatelja.";

    /// <summary>
    /// A null left means the number of tries is unknown, so only the sentence about the PIN staying
    /// on this computer is shown; left = 3 gives "Še 3 poskusi. PIN ostane v tem računalniku."
    /// </summary>
    public static string PinTries(int? left) =>
        left is { } n ? $"Še {n} {Poskus(n)}. PIN ostane v tem računalniku." : "PIN ostane v tem računalniku.";
    /// <summary>
    /// With a count, the message warns that the card locks after the remaining tries; left = 1
    /// gives "Napačen PIN. Še 1 poskus, nato se kartica zaklene."; null gives just "Napačen PIN."
    /// </summary>
    public static string PinWrong(int? left) =>
        left is { } n ? $"Napačen PIN. Še {n} {Poskus(n)}, nato se kartica zaklene." : "Napačen PIN.";

    public const string MarkAfterChoice = "pokaže se po izbiri certifikata, enak kot na strani";

    public const string NoCertTitle = "Ni ustreznega certifikata";
    public const string NoCertBody = "Vstavite pametno kartico ali namestite kvalificirani certifikat, nato izberite Poskusi znova.";
    public const string RefusedTitle = "Stran je zavrnjena";
    /// <summary>
    /// The host is put in front as it is; the fixed text begins with a space to separate it.
    /// </summary>
    public static string RefusedBody(string host) => host +
        " ne more uporabljati TintaSign. Nadaljnje zahteve te strani bodo zavrnjene brez okna. Odločitev spremenite v meniju TintaSign → Dovoljene strani.";
    public const string FailedTitle = "Podpis ni uspel";

    /// <summary>
    /// This is a property, so the OS check runs on every read; macOS gets the menu-bar location and
    /// every other OS the notification area.
    /// </summary>
    public static string StatusLead =>
        "TintaSign teče v ozadju in čaka na podpise iz brskalnika. Ikona je " +
        (OperatingSystem.IsMacOS() ? "v menijski vrstici zgoraj." : "v območju za obvestila desno spodaj.");

    public const string Running = "TintaSign deluje";
    public const string Recent = "Zadnji podpisi";
    public const string Sites = "Dovoljene strani…";
    public const string Log = "Odpri dnevnik";
    public const string About = "O programu TintaSign";
    public const string Quit = "Zapri";

    public const string SitesLead = "Te strani lahko zahtevajo podpis. Vsak podpis še vedno potrdite posebej.";
    public const string NoSites = "Ni dovoljenih strani.";

    /// <summary>
    /// Any value not listed, including new ones, falls through to "poslano".
    /// </summary>
    public static string Outcome(SignOutcome o) => o switch
    {
        SignOutcome.Signed => "podpisano",
        SignOutcome.Revoked => "preklican",
        SignOutcome.Error => "napaka",
        _ => "poslano",
    };

    public const string Subtitle = "Elektronski podpis s kvalificiranim certifikatom";

    /// <summary>
    /// Uses n % 100 so the form follows the last two digits: 1 and 101 give "poskus", 2 "poskusa",
    /// 3 and 4 "poskusi", and 0, 5 and 11 "poskusov".
    /// </summary>
    private static string Poskus(int n) => (n % 100) switch
    {
        1 => "poskus",
        2 => "poskusa",
        3 or 4 => "poskusi",
        _ => "poskusov",
    };
}
