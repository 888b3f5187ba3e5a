/*
 * Converts Windows-style paths into a slash-separated relative form with no drive, empty or "."
 * segments and no trailing slash, and rejects ".." and forbidden characters. It also offers name,
 * parent, subtree and cache-key helpers over that form. An empty string stands for the root
 * throughout.
 */
using System.Text;

namespace mitaTor.Windows.FileSystem;

internal static class GarvolinPathTools
{
    public const int MaxComponentLength = 255;

    public static bool TryToApiPath(string? windowsPath, out string apiPath)
    {
        apiPath = string.Empty;
        if (string.IsNullOrEmpty(windowsPath))
        {
            return true;
        }

        // Backslashes become slashes, then any two-character prefix ending in ':' is dropped, so
        // C:\a\b becomes /a/b.
        string path = windowsPath.Replace('\\', '/');
        if (path.Length >= 2 && path[1] == ':')
        {
            path = path.Length <= 2 ? string.Empty : path[2..];
        }

        StringBuilder result = new StringBuilder(path.Length);
        int segmentLength = 0;
        bool hasSegment = false;

        for (int i = 0; i < path.Length; i++)
        {
            char currentChar = path[i];
            if (currentChar == '/')
            {
                // A slash is emitted only after a non-empty segment, so leading slashes vanish and
                // runs like "a//b" collapse to "a/b".
                if (segmentLength > 0)
                {
                    result.Append('/');
                    segmentLength = 0;
                }
                continue;
            }

            if (IsForbiddenChar(currentChar))
            {
                return false;
            }

            if (currentChar == '.' && segmentLength == 0)
            {
                string segment = NextSegment(path, i);
                if (segment == ".")
                {
                    // Skipping the segment length lands on the following slash, which the loop's
                    // increment then passes, so "a/./b" yields "a/b".
                    i += segment.Length;
                    continue;
                }
                if (segment == "..")
                {
                    return false;
                }
            }

            result.Append(currentChar);
            segmentLength++;
            hasSegment = true;
            if (segmentLength > MaxComponentLength)
            {
                return false;
            }
        }

        // Removes the slash left by a trailing separator or a final "." segment, e.g. "a/." gives
        // "a/" before this loop.
        while (result.Length > 0 && result[^1] == '/')
        {
            result.Length--;
        }

        apiPath = hasSegment ? result.ToString() : string.Empty;
        return true;
    }

    public static bool IsRoot(string apiPath) => string.IsNullOrEmpty(apiPath);

    public static string GetName(string apiPath)
    {
        if (IsRoot(apiPath))
        {
            return string.Empty;
        }
        int index = apiPath.LastIndexOf('/');
        return index < 0 ? apiPath : apiPath[(index + 1)..];
    }

    public static string GetParent(string apiPath)
    {
        if (IsRoot(apiPath))
        {
            return string.Empty;
        }
        int index = apiPath.LastIndexOf('/');
        // For "a/b" the result is "a"; a single segment such as "a" has the root as parent.
        return index <= 0 ? string.Empty : apiPath[..index];
    }

    public static bool IsInSubtree(string candidate, string root)
    {
        if (IsRoot(root))
        {
            return true;
        }
        if (candidate.Length < root.Length)
        {
            return false;
        }
        if (!candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // The boundary check keeps "ab" from counting as inside "a" while "a/b" does; the prefix
        // test ignores case.
        return candidate.Length == root.Length || candidate[root.Length] == '/';
    }

    public static string ToCacheKey(string apiPath) => apiPath.ToLowerInvariant();

    private static bool IsForbiddenChar(char c)
        => c is '"' or '*' or ':' or '<' or '>' or '?' or '|' or < ' ';

    private static string NextSegment(string text, int start)
    {
        int end = text.IndexOf('/', start);
        return end < 0 ? text[start..] : text[start..end];
    }
}
