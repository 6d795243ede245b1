/*
 * Locates the preset folder below the recording folder and keeps the preset history in the
 * application settings. Remember, Rename and GetRecent all edit the same recentPresets list and
 * currentPresetPath, comparing paths case-insensitively. Renamed files are renamed in the history
 * and missing files drop out of it.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PribeZa
{
    /// <summary>効果音プリセットの置き場。録音の保存先の直下 "SEPad" に並べ、最近使った最大10件を新しい順に覚える。</summary>
    internal static class SfxPresetStore
    {
        public const string FolderName = "SEPad";
        public const int MaxRecent = 10;

        public static string EnsureFolder()
        {
            string recording = RecordingFileNameBuilder.ResolveFolder(AppSetting.Instance.recordingSetting.folderPath);
            string dir = Path.Combine(recording, FolderName);
            try
            {
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                return dir;
            }
            catch (Exception)
            {
                // If the SEPad folder cannot be created, the recording folder itself is used.
                return recording;
            }
        }

        public static string NameOf(string path)
            => string.IsNullOrWhiteSpace(path) ? "" : Path.GetFileNameWithoutExtension(path);

        public static void Remember(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            AppSetting.SfxSetting s = AppSetting.Instance.sfxSetting;
            s.recentPresets ??= new List<string>();
            string full;
            // Paths are stored in full form, so one file reached through different relative paths
            // is kept once. A path that cannot be resolved is ignored.
            try { full = Path.GetFullPath(path); }
            catch (Exception) { return; }
            s.recentPresets.RemoveAll(p => string.Equals(p, full, StringComparison.OrdinalIgnoreCase));
            s.recentPresets.Insert(0, full);
            // The list is newest first and capped at 10, so remembering an 11th path drops the
            // oldest entry.
            while (s.recentPresets.Count > MaxRecent)
                s.recentPresets.RemoveAt(s.recentPresets.Count - 1);
            s.currentPresetPath = full;
        }

        /// <summary>ファイル名を変え、最近使った一覧と現在のパスも新しい名前に合わせる。</summary>
        public static string? Rename(string path, string newName, out string error)
        {
            error = "";
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                error = "元のファイルが見つかりません";
                return null;
            }
            newName = (newName ?? "").Trim();
            // A typed ".sepad" suffix is removed, so "Drums.sepad" and "Drums" both become
            // "Drums.sepad".
            if (newName.EndsWith(".sepad", StringComparison.OrdinalIgnoreCase))
                newName = newName[..^".sepad".Length];
            if (newName.Length == 0)
            {
                error = "名前を入力してください";
                return null;
            }
            if (newName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                error = "ファイル名に使えない文字が含まれています";
                return null;
            }
            string dir = Path.GetDirectoryName(path) ?? "";
            string target = Path.Combine(dir, newName + ".sepad");
            // Renaming to the same name returns the path unchanged, with no error.
            if (string.Equals(target, path, StringComparison.OrdinalIgnoreCase)) return path;
            if (File.Exists(target))
            {
                error = "同じ名前のプリセットが既にあります";
                return null;
            }
            try
            {
                File.Move(path, target);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
            // The history entries are updated only after the move succeeds.
            AppSetting.SfxSetting s = AppSetting.Instance.sfxSetting;
            s.recentPresets ??= new List<string>();
            for (int i = 0; i < s.recentPresets.Count; i++)
            {
                if (string.Equals(s.recentPresets[i], path, StringComparison.OrdinalIgnoreCase))
                    s.recentPresets[i] = target;
            }
            if (string.Equals(s.currentPresetPath, path, StringComparison.OrdinalIgnoreCase))
                s.currentPresetPath = target;
            return target;
        }

        /// <summary>
        /// Returns the entries whose files still exist. The pruned list is written back only when
        /// something was dropped.
        /// </summary>
        public static List<string> GetRecent()
        {
            AppSetting.SfxSetting s = AppSetting.Instance.sfxSetting;
            s.recentPresets ??= new List<string>();
            var alive = new List<string>();
            bool dropped = false;
            foreach (string p in s.recentPresets)
            {
                if (!string.IsNullOrWhiteSpace(p) && File.Exists(p)) alive.Add(p);
                else dropped = true;
            }
            if (dropped)
            {
                s.recentPresets.Clear();
                s.recentPresets.AddRange(alive);
            }
            return alive;
        }

        public static string CurrentPath => AppSetting.Instance.sfxSetting.currentPresetPath ?? "";
        public static string CurrentName => NameOf(CurrentPath);
    }
}
