/*
 * Windows-style path helpers built from plain string work, so results do not depend on the host's
 * own path rules. Most helpers first call Normalize, which trims the path, turns slashes into
 * backslashes, drops trailing backslashes except on a drive root, and gives a bare "C:" its
 * backslash. Comparisons then use the ordinal, case-insensitive Comparer. GetRoot, Combine and
 * IsUnder build on this to split out drive or share roots, join pieces and test containment.
 */
namespace HyperVCleanup.Core;

/// <summary>Windows path helpers that work the same on every host.</summary>
public static class WinPath
{
    public static string Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;
        var normalized = path.Trim().Replace('/', '\\');
        // Length > 3 protects the drive root: "D:\VMs\\" becomes "D:\VMs", but "D:\" stays as it
        // is.
        while (normalized.Length > 3 && normalized.EndsWith('\\'))
            normalized = normalized[..^1];
        // This makes "C:" and "C:\" normalize to the same string, so PathEquals and GetRoot treat
        // both as the root.
        if (normalized.Length == 2 && normalized[1] == ':')
            normalized += "\\";
        return normalized;
    }

    public static string Combine(string a, params string[] parts)
    {
        var result = Normalize(a);
        foreach (var part in parts)
        {
            // Leading and trailing slashes are trimmed from each piece, so Combine("C:\", "\VMs")
            // gives "C:\VMs" rather than a doubled separator. Pieces that are empty or only
            // slashes are skipped.
            var piece = part.Replace('/', '\\').Trim('\\');
            if (piece.Length == 0) continue;
            result = result.EndsWith('\\') ? result + piece : result + "\\" + piece;
        }
        return result;
    }

    public static string GetFileName(string path)
    {
        var normalized = Normalize(path);
        var index = normalized.LastIndexOf('\\');
        return index >= 0 ? normalized[(index + 1)..] : normalized;
    }

    public static string GetFileNameWithoutExtension(string path)
    {
        var name = GetFileName(path);
        var dot = name.LastIndexOf('.');
        // dot > 0 ignores a leading dot, so a name like ".vhdx" has no extension and is returned
        // whole.
        return dot > 0 ? name[..dot] : name;
    }

    public static string GetExtension(string path)
    {
        var name = GetFileName(path);
        var dot = name.LastIndexOf('.');
        return dot > 0 ? name[dot..] : string.Empty;
    }

    public static string GetDirectoryName(string path)
    {
        var normalized = Normalize(path);
        var index = normalized.LastIndexOf('\\');
        if (index < 0) return string.Empty;
        // For "C:\file" the separator sits at index 2, so the parent is "C:\" with its backslash
        // rather than "C:".
        if (index == 2 && normalized[1] == ':') return normalized[..3];
        return normalized[..index];
    }

    /// <summary>Drive root ("C:\") or UNC share ("\\server\share"); empty if none.</summary>
    public static string GetRoot(string path)
    {
        var normalized = Normalize(path);
        if (normalized.Length >= 3 && normalized[1] == ':' && normalized[2] == '\\')
            return normalized[..3];
        if (normalized.StartsWith("\\\\"))
        {
            // "\\srv\share\vm" splits into srv, share and vm and yields "\\srv\share". A bare
            // "\\srv" has fewer than two segments and yields "".
            var segments = normalized[2..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
            return segments.Length < 2 ? "" : "\\\\" + segments[0] + "\\" + segments[1];
        }
        return "";
    }

    public static bool PathEquals(string a, string b) => Comparer.Equals(Normalize(a), Normalize(b));

    public static bool IsUnder(string path, string root)
    {
        var normalizedPath = Normalize(path);
        var normalizedRoot = Normalize(root);
        if (normalizedPath.Length == 0 || normalizedRoot.Length == 0) return false;
        if (Comparer.Equals(normalizedPath, normalizedRoot)) return true;
        // The appended separator stops "D:\VM" from matching "D:\VMs\x". A root that already ends
        // in a backslash, such as "C:\", is used as it is.
        var prefix = normalizedRoot.EndsWith('\\') ? normalizedRoot : normalizedRoot + "\\";
        return normalizedPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Turns an absolute path into a relative one that can be placed under another folder.</summary>
    public static string ToRelocatable(string path)
    {
        // "\\srv\share\x" becomes "UNC\srv\share\x" and "C:\VMs" becomes "C\VMs", so sources from
        // different drives or shares stay apart once placed under one folder.
        var normalized = Normalize(path);
        if (normalized.StartsWith("\\\\"))
            return "UNC\\" + normalized.TrimStart('\\');
        if (normalized.Length >= 2 && normalized[1] == ':')
            return normalized[0] + normalized[2..];
        return normalized.TrimStart('\\');
    }

    public static bool IsDiskFile(string path)
    {
        var extension = GetExtension(path);
        return extension.Equals(".vhd", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".vhdx", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".avhd", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".avhdx", StringComparison.OrdinalIgnoreCase);
    }

    public static string SanitizeFileName(string name)
    {
        var invalid = new HashSet<char>("<>:\"/\\|?*");
        // Control characters and reserved characters become underscores, then surrounding spaces
        // and trailing dots are removed. For example, "a:b." becomes "a_b".
        return new string(name.Select(c => c < ' ' || invalid.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
    }

    /// <summary>
    /// Ordinal and case-insensitive. SpaceCheck also uses it to key its per-drive dictionaries.
    /// </summary>
    public static readonly StringComparer Comparer = StringComparer.OrdinalIgnoreCase;
}
