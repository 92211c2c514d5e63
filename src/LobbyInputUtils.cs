using System.Text;

/// <summary>
/// Cleans text typed into the lobby fields (lobby id or host IP, password).
/// </summary>
public static class LobbyInputUtils
{
    /// <summary>
    /// Drops whitespace and invisible characters (zero-width spaces, control and format
    /// characters a paste may carry); case, digits and dots are kept, since the field may hold an
    /// IP. Gives fallback when nothing is left.
    /// </summary>
    public static string Sanitize(string input, string fallback)
    {
        if (string.IsNullOrEmpty(input)) return fallback;

        StringBuilder sb = new StringBuilder();
        foreach (char c in input.Trim())
        {
            if (char.IsWhiteSpace(c) || char.IsControl(c)) continue;
            if (char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.Format) continue;
            sb.Append(c);
        }

        return sb.Length > 0 ? sb.ToString() : fallback;
    }
}
