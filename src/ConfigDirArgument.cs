namespace PribeZa;

// Pure scan for the --config-dir launch switch so the skipping/pairing rule can
// be unit-tested. Sync by virtue of being stateless.
//
// The switch must precede the protocol token: Windows activation concatenates the
// protocol URI onto the end of the command line, so anything after the protocol
// token belongs to the URI. Hence the scan ends at the first
// "syncuesong:" token — any switch after that point is ignored.
internal static class ConfigDirArgument
{
    public const string Switch = "--config-dir";

    public static string Find(string[] args)
    {
        if (args == null) return null;

        string result = null;
        // Index 0 is the executable path.
        for (int e = SwitchEnd(args), i = 1; i < e; i++) {
            if (args[i] != Switch) continue;
            // Switch without a value leaves it unset.
            if (i + 1 >= e) break;
            string candidate = args[i + 1];
            // An empty value is skipped but keeps the earlier result; the last non-empty value
            // wins.
            if (!string.IsNullOrEmpty(candidate)) result = candidate;
            // Skipping the value means a value equal to "--config-dir" is never re-read as a
            // switch, so "--config-dir --config-dir x" yields "--config-dir".
            i++; // consume the value
        }
        return result;
    }

    public static int SwitchEnd(string[] args)
    {
        for (int i = 1; i < args.Length; i++) {
            // The prefix match ignores case, so "SyncueSong:..." also ends the switch region.
            if (args[i].StartsWith("syncuesong:", System.StringComparison.OrdinalIgnoreCase)) {
                return i;
            }
        }
        // Without a protocol token every argument after the executable path is scanned.
        return args.Length;
    }
}
