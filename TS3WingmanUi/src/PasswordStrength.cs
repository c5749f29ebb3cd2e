namespace TS3Wingman.Ui;

/// <summary>
/// Client-side password policy check. Shared by sign-up and change-password.
/// The server remains the authoritative enforcer.
/// </summary>
internal static class PasswordStrength
{
    /// <summary>
    /// Returns null if the password meets the policy, or a human-readable
    /// description of what's missing otherwise.
    /// </summary>
    public static string? Validate(string pw)
    {
        var missing = new List<string>();
        // Length counts UTF-16 code units, so a character outside the BMP counts as two.
        if (pw.Length < 8) missing.Add("at least 8 characters");
        if (!pw.Any(char.IsUpper)) missing.Add("an uppercase letter");
        if (!pw.Any(char.IsLower)) missing.Add("a lowercase letter");
        if (!pw.Any(char.IsDigit)) missing.Add("a number");
        // Any non-letter, non-digit counts, including spaces and punctuation. All failed rules are
        // listed at once; e.g. "abc" yields length, uppercase, number and special character.
        if (!pw.Any(c => !char.IsLetterOrDigit(c))) missing.Add("a special character");

        return missing.Count == 0
            ? null
            : "Password needs: " + string.Join(", ", missing) + ".";
    }
}
