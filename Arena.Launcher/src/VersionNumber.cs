/*
 * Parses dotted numeric versions with one to four non-negative parts and compares them part by
 * part, counting missing parts as zero. Compare takes raw strings and falls back to ordinal string
 * comparison when either side fails to parse. CompareTo, Equals and GetHashCode all ignore
 * trailing zeros, so these types can be used as dictionary keys consistently.
 */
using System.Globalization;

namespace Arena.Launcher;

/// <summary>
/// Noktalarla ayrılmış, en çok dört parçalı sayısal sürüm. Eksik
/// parçalar sıfır sayılır; "1.2" ile "1.2.0" eşittir.
/// </summary>
public readonly struct VersionNumber : IComparable<VersionNumber>, IEquatable<VersionNumber>
{
    /// <summary>
    /// This is null only for a default instance, which compares, hashes and prints as version 0.
    /// </summary>
    private readonly int[]? _parts;

    private VersionNumber(int[] parts)
    {
        _parts = parts;
    }

    public static bool TryParse(string? text, out VersionNumber version)
    {
        version = default;
        // Empty text, null and text longer than 32 characters are rejected before splitting.
        if (string.IsNullOrEmpty(text) || text.Length > 32)
            return false;
        string[] pieces = text.Split('.');
        if (pieces.Length < 1 || pieces.Length > 4)
            return false;
        var parts = new int[pieces.Length];
        for (int i = 0; i < pieces.Length; i++)
        {
            // NumberStyles.None admits only digits, with no sign or spaces. The nine-digit cap
            // keeps every part below int.MaxValue, so "1.02" parses as parts 1 and 2.
            if (pieces[i].Length == 0 || pieces[i].Length > 9
                || !int.TryParse(pieces[i], NumberStyles.None,
                    CultureInfo.InvariantCulture, out parts[i]))
                return false;
        }
        version = new VersionNumber(parts);
        return true;
    }

    public static VersionNumber Parse(string text)
    {
        if (!TryParse(text, out VersionNumber version))
            throw new FormatException("Sürüm geçersiz: " + text);
        return version;
    }

    /// <summary>
    /// İki sürüm metnini karşılaştırır; biri geçersizse sıradan metin
    /// karşılaştırmasına düşer.
    /// </summary>
    public static int Compare(string? left, string? right)
    {
        // If either side is invalid, both are compared as plain strings, so "1.10-beta" against
        // "1.9" is negative because '1' sorts before '9'.
        if (!TryParse(left, out VersionNumber leftVersion)
            || !TryParse(right, out VersionNumber rightVersion))
            return string.CompareOrdinal(left, right);
        return leftVersion.CompareTo(rightVersion);
    }

    public int CompareTo(VersionNumber other)
    {
        int count = Math.Max(_parts?.Length ?? 0, other._parts?.Length ?? 0);
        for (int i = 0; i < count; i++)
        {
            int mine = _parts is not null && i < _parts.Length ? _parts[i] : 0;
            int theirs = other._parts is not null && i < other._parts.Length ? other._parts[i] : 0;
            if (mine != theirs)
                return mine.CompareTo(theirs);
        }
        return 0;
    }

    public bool Equals(VersionNumber other) => CompareTo(other) == 0;

    public override bool Equals(object? obj)
        => obj is VersionNumber other && Equals(other);

    public override int GetHashCode()
    {
        int hash = 17;
        // Sondaki sıfırlar Equals'ta sayılmadığı için özete de girmez.
        int last = (_parts?.Length ?? 0) - 1;
        // Trimming trailing zeros gives "1.2" and "1.2.0" the same hash: 17 * 31 + 1 = 528, then
        // 528 * 31 + 2 = 16370.
        while (last >= 0 && _parts![last] == 0)
            last--;
        for (int i = 0; i <= last; i++)
            hash = hash * 31 + _parts![i];
        return hash;
    }

    /// <summary>
    /// Output is rebuilt from the parsed integers, so leading zeros are lost ("1.02" prints as
    /// "1.2") and a default instance prints "0".
    /// </summary>
    public override string ToString()
        => _parts is null
            ? "0"
            : string.Join('.', _parts.Select(part =>
                part.ToString(CultureInfo.InvariantCulture)));
}
