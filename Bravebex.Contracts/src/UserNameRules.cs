using System.Linq;

namespace Bravebex.Contracts;

// Usernames: 3-12 chars, only ASCII letters and digits.
// Everything else (e.g. '_', ' ', '-', '.', non-ASCII) is rejected.
public static class UserNameRules
{
    public static bool IsValid(string? value)
    {
        if (value is null)
            return false;
        int n = value.Length;
        // Length counts UTF-16 code units; bounds are inclusive, so 3 and 12 pass.
        if (n < 3 || n > 12)
            return false;
        // Per-character ranges rather than char.IsLetterOrDigit, so non-ASCII letters and digits
        // fail.
        return value.All(c => (c is >= 'a' and <= 'z') || (c is >= 'A' and <= 'Z')
                              || (c is >= '0' and <= '9'));
    }
}
