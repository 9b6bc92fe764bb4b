/*
 * Shows the sign, pairing and listing questions and the PIN prompt on the console, and maps each
 * typed answer to a yes/no or PIN bytes. One lock serialises every prompt, so concurrent requests
 * never interleave a question with another's answer.
 */
using System.Text;
using GalnoNix.Core.Routes;
using GalnoNix.Ui;

namespace GalnoNix.Helper;

/// <summary>
/// Confirmation and PIN on the terminal the helper runs in, for use without a window. No answer,
/// or the end of the input, is a no.
/// </summary>
public sealed class NativeConfirmer : IConfirmer, IPinPrompt
{
    /// <summary>
    /// Held by YesNo and Ask for the whole write-then-read.
    /// </summary>
    private readonly object _console = new();

    public bool ConfirmSign(ConfirmRequest r)
    {
        var text = new StringBuilder()
            .AppendLine($"ZAHTEVA STRAN {r.Origin}")
            .AppendLine($"Dokument: {r.DocumentLabel}");
        foreach (var d in r.Documents ?? []) text.AppendLine($"  {d}");
        // An empty fingerprint line is left out.
        if (r.DocumentSha256Short.Length > 0) text.AppendLine($"Prstni odtis: {r.DocumentSha256Short}");
        text.AppendLine($"{UiText.SignWith}: {r.Signer} · {r.Issuer}")
            .Append("Podpišem? [d/N] ");
        return YesNo(text.ToString());
    }

    public bool ConfirmPairing(string origin) =>
        YesNo($"NOVA STRAN {origin}\n{UiText.PairLead}\n{UiText.PairWarn}\nDovolim? [d/N] ");

    public bool ConfirmListing(string origin) =>
        YesNo($"NOVA STRAN {origin}\nStran želi videti vaše certifikate.\n{UiText.PairWarn}\nDovolim? [d/N] ");

    /// <summary>The PIN's UTF-8 bytes, not echoed on a terminal; null on an empty answer.</summary>
    public byte[]? Ask(string tokenLabel, string signerName)
    {
        lock (_console)
        {
            Console.Write($"PIN za {tokenLabel} ({signerName}): ");
            // Redirected input is read as a plain line, because ReadKey needs a real console.
            var pin = Console.IsInputRedirected ? Console.In.ReadLine() : ReadHidden();
            Console.WriteLine();
            // An empty line or end of input returns null, which IPinPrompt callers treat as
            // cancelled.
            return string.IsNullOrEmpty(pin) ? null : Encoding.UTF8.GetBytes(pin);
        }
    }

    private bool YesNo(string question)
    {
        lock (_console)
        {
            Console.Write(question);
            // At end of input ReadLine gives null, so the answer is no.
            var answer = Console.In.ReadLine()?.Trim().ToLowerInvariant();
            return answer is "d" or "da" or "y" or "yes";
        }
    }

    private static string ReadHidden()
    {
        var pin = new StringBuilder();
        // Intercepted keys are not echoed; Backspace drops the last character and keys with no
        // character, such as arrows, are skipped.
        for (var k = Console.ReadKey(intercept: true); k.Key != ConsoleKey.Enter; k = Console.ReadKey(intercept: true))
        {
            if (k.Key == ConsoleKey.Backspace) { if (pin.Length > 0) pin.Length--; }
            else if (k.KeyChar != '\0') pin.Append(k.KeyChar);
        }
        return pin.ToString();
    }
}
