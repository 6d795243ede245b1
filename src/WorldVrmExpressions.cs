namespace PribeZa;

/// <summary>
/// VRM 1.0 expression names, indexed by <see cref="WorldVrmExpression"/>, plus the two
/// mouth-only expressions the app adds.
/// </summary>
internal static class WorldVrmExpressions
{
    public const int Count = 19;
    /// <summary>
    /// The order must match the enum values, since Name indexes this array by the enum. Count must
    /// equal the array length.
    /// </summary>
    private static readonly string[] names =
        ["blink", "lookLeft", "lookRight", "lookUp", "lookDown", "aa", "blinkLeft", "blinkRight", "ih", "ou", "ee", "oh", "happy", "angry", "sad", "relaxed", "surprised", "calletro_happyMouth", "calletro_relaxedMouth"];

    public static string Name(WorldVrmExpression expression) => names[(int)expression];

    public static bool TryParse(string name, out WorldVrmExpression expression)
    {
        for (int i = 0; i < names.Length; i++) if (string.Equals(names[i], name, StringComparison.OrdinalIgnoreCase)) { expression = (WorldVrmExpression)i; return true; }
        // On failure the out value is Blink, so callers must check the return value rather than
        // the expression.
        expression = WorldVrmExpression.Blink; return false;
    }
}
