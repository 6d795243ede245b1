namespace PribeZa
{
    /// <summary>効果音パッドのセットファイル (.sepad) の見分け。</summary>
    internal static class SfxPadSetPaths
    {
        public const string Extension = ".sepad";

        /// <summary>
        /// The extension match ignores case, so ".SEPAD" counts too.
        /// </summary>
        public static bool IsSetFile(string path)
            => !string.IsNullOrEmpty(path) && path.EndsWith(Extension, System.StringComparison.OrdinalIgnoreCase);
    }
}
