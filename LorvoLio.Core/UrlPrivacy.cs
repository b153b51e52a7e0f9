using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace LorvoLio.Core;

/// <summary>
/// Redacts secret query parameters (WSDOT AccessCode, API keys, tokens) from any URL that
/// leaves the process or is displayed. Camera JSON can embed these; never show them raw.
/// </summary>
public static class UrlPrivacy
{
    /// <summary>
    /// Matching needs a leading ? or &amp;, so "monkey=" is untouched while "&amp;key=" matches.
    /// The value stops at &amp; or #, so later parameters and the fragment survive.
    /// </summary>
    private static readonly Regex SecretQuery = new(
        @"([?&])(AccessCode|access[_-]?code|api[_-]?key|apikey|token|key)=([^&#]*)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static string Scrub(string? value)
    {
        if (string.IsNullOrEmpty(value)) return value ?? "";
        // Keeps separator and name and empties the value. Example: "?key=abc&x=1" becomes
        // "?key=&x=1".
        return SecretQuery.Replace(value, m => m.Groups[1].Value + m.Groups[2].Value + "=");
    }

    public static bool ContainsSecretQuery(string? value)
        => !string.IsNullOrEmpty(value) && SecretQuery.IsMatch(value);

    /// <summary>Scrub URLs plus any loaded key values that appear as bare text.</summary>
    public static string RedactSecrets(string? text, IEnumerable<string>? secrets)
    {
        var result = Scrub(text ?? "");
        if (secrets is null) return result;
        foreach (var secret in secrets)
        {
            // Values under 4 characters are skipped so short strings don't mask ordinary text.
            if (string.IsNullOrWhiteSpace(secret) || secret.Length < 4) continue;
            result = result.Replace(secret, "***");
        }
        return result;
    }
}
