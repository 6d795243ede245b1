/*
 * Holds the rules, mutable state and helpers for world settings. WorldSettingsRules validates
 * option values, gives Japanese display labels for them, and converts enum options to and from the
 * strings they are stored as. Unknown stored strings parse to a fixed default rather than failing.
 * WorldSettingsState carries the live values, WorldKeyboardWalkStorage keeps the keyboard-walk
 * flag inside a post-process JSON string, and WorldAvatarEditPolicy decides who may move an
 * avatar.
 */
namespace PribeZa;
using System;
using System.Text.Json.Nodes;

    internal static class WorldSettingsRules
    {
        /// <summary>
        /// IsSupportedResolution accepts only exact width-and-height pairs from this list, so a
        /// swapped portrait pair such as 1080x1920 is rejected.
        /// </summary>
        public static readonly WorldOutputResolution[] SupportedResolutions =
        [
            new(1280, 720),
            new(1920, 1080),
            new(2560, 1440),
            new(3840, 2160)
        ];

        /// <summary>
        /// Zero means unlimited: SyncFpsLabel shows it as per-input-event updates and
        /// PreviewIntervalMs returns 0 for it.
        /// </summary>
        public static readonly int[] SupportedSyncFps = [0, 15, 30, 60];

        public static bool IsValidNameplateAnchor(WorldNameplateAnchor anchor) =>
            anchor is WorldNameplateAnchor.AboveHead or WorldNameplateAnchor.Feet;

        /// <summary>
        /// Any value other than AboveHead, including an invalid one, gets the feet label, so check
        /// IsValidNameplateAnchor first.
        /// </summary>
        public static string NameplateAnchorLabel(WorldNameplateAnchor anchor) => anchor == WorldNameplateAnchor.AboveHead ? "頭の上" : "足元";

        public static string NameplateAnchorStorage(WorldNameplateAnchor anchor) => anchor == WorldNameplateAnchor.AboveHead ? "above_head" : "feet";

        /// <summary>
        /// Only the exact string "above_head" gives AboveHead; any other value, null included,
        /// gives Feet.
        /// </summary>
        public static WorldNameplateAnchor ParseNameplateAnchor(string value) => value == "above_head" ? WorldNameplateAnchor.AboveHead : WorldNameplateAnchor.Feet;

        public static bool IsValidNameplateMode(WorldNameplateMode mode) => mode is WorldNameplateMode.Plain or WorldNameplateMode.Plate or WorldNameplateMode.None;

        /// <summary>
        /// The default arm covers Plate and also any out-of-range value.
        /// </summary>
        public static string NameplateModeLabel(WorldNameplateMode mode) => mode switch
        {
            WorldNameplateMode.Plain => "名前だけ",
            WorldNameplateMode.None => "出さない",
            _ => "名前と板",
        };

        public static string NameplateModeStorage(WorldNameplateMode mode) => mode switch
        {
            WorldNameplateMode.Plain => "plain",
            WorldNameplateMode.None => "none",
            _ => "plate",
        };

        /// <summary>
        /// Unknown strings parse to Plate, so all three strings written by NameplateModeStorage
        /// read back to their own mode.
        /// </summary>
        public static WorldNameplateMode ParseNameplateMode(string value) => value switch
        {
            "plain" => WorldNameplateMode.Plain,
            "none" => WorldNameplateMode.None,
            _ => WorldNameplateMode.Plate,
        };

        public static bool IsSupportedResolution(int width, int height)
        {
            foreach (WorldOutputResolution resolution in SupportedResolutions)
            {
                if (resolution.Width == width && resolution.Height == height)
                {
                    return true;
                }
            }

            return false;
        }

        public static bool IsSupportedSyncFps(int fps) => Array.IndexOf(SupportedSyncFps, fps) >= 0;
        /// <summary>
        /// For example, 30 fps gives 1000 / 30 = 33 ms and 60 fps gives 16 ms. The inner Math.Max
        /// keeps a negative fps from causing a division by zero. The outer one keeps fps above 1000
        /// from producing a 0 ms interval.
        /// </summary>
        public static int PreviewIntervalMs(int fps) => fps == 0 ? 0 : Math.Max(1, 1000 / Math.Max(1, fps));
        public static string SyncFpsLabel(int fps) => fps == 0 ? "無制限（操作イベントごと）" : $"{fps} fps";

        /// <summary>
        /// The bounds are inclusive, so both 64 and 1080 are valid.
        /// </summary>
        public static bool IsValidAvatarInitialHeight(int height) => height is >= 64 and <= 1080;

        public static bool IsValidMicLevelMeterPosition(WorldMicLevelMeterPosition position) =>
            position is WorldMicLevelMeterPosition.AboveHead
                or WorldMicLevelMeterPosition.BelowNameplate
                or WorldMicLevelMeterPosition.None;

        public static string MicLevelMeterPositionLabel(WorldMicLevelMeterPosition position) => position switch
        {
            WorldMicLevelMeterPosition.AboveHead => "頭の上",
            WorldMicLevelMeterPosition.BelowNameplate => "ネームプレートの下",
            _ => "なし",
        };

        public static string MicLevelMeterPositionStorage(WorldMicLevelMeterPosition position) => position switch
        {
            WorldMicLevelMeterPosition.AboveHead => "above_head",
            WorldMicLevelMeterPosition.BelowNameplate => "below_nameplate",
            _ => "none",
        };

        /// <summary>
        /// An explicit "none" always wins. Only missing or unknown values fall back to the legacy
        /// visibility flag: true gives AboveHead and false gives None.
        /// </summary>
        public static WorldMicLevelMeterPosition ParseMicLevelMeterPosition(string value, bool legacyVisible = false) => value switch
        {
            "above_head" => WorldMicLevelMeterPosition.AboveHead,
            "below_nameplate" => WorldMicLevelMeterPosition.BelowNameplate,
            "none" => WorldMicLevelMeterPosition.None,
            _ when legacyVisible => WorldMicLevelMeterPosition.AboveHead,
            _ => WorldMicLevelMeterPosition.None,
        };
    }

    internal sealed class WorldSettingsState
    {
        public WorldCanvasSize Canvas { get; set; } = WorldCanvasSize.Landscape;
        public int OutputWidth { get; set; } = 1920;
        public int OutputHeight { get; set; } = 1080;
        /// <summary>
        /// Stays null until set. Until then the getter falls back to OutputHeight, which defaults
        /// to 1080.
        /// </summary>
        private int? outputShortSide;
        public int OutputShortSide
        {
            get => outputShortSide ?? OutputHeight;
            set => outputShortSide = value;
        }
        /// <summary>
        /// Recomputed on every read, so it follows later changes to Canvas or OutputShortSide.
        /// </summary>
        public WorldOutputResolution OutputPixelSize => WorldCanvasRules.OutputSize(Canvas.Resolved, OutputShortSide);

        /// <summary>
        /// Use this instead of setting OutputShortSide directly. A direct set leaves OutputWidth
        /// and OutputHeight at their old values.
        /// </summary>
        public void SetOutputQuality(int shortSide)
        {
            this.OutputShortSide = shortSide;
            WorldOutputResolution resolution = WorldCanvasRules.LegacyResolutionFor(shortSide);
            this.OutputWidth = resolution.Width;
            this.OutputHeight = resolution.Height;
        }

        public bool KeyboardWalk { get; set; }
        public WorldYouTubeSettings YouTube { get; set; } = WorldYouTubeSettings.None;
        public int SyncFps { get; set; }
        public bool OwnerCanMoveAllAvatars { get; set; } = true;
        public bool MembersCanMoveAllAvatars { get; set; }
        public int AvatarInitialHeight { get; set; } = 256;
        public bool ShowAvatars { get; set; } = true;
        public WorldMicLevelMeterPosition MicLevelMeterPosition { get; set; }
        public bool ShowStatusOverlays { get; set; } = true;
        public WorldNameplateMode NameplateMode { get; set; }
        public WorldNameplateAnchor NameplateAnchor { get; set; }
        public double BackgroundParallax { get; set; } = 1;
        public bool AllowViewZoom { get; set; }
        public double BackgroundViewZoom { get; set; } = 1;
        public WorldBackgroundViewMode BackgroundViewMode { get; set; }
        public WorldScenePostProcessLibrary PostProcess { get; set; } = WorldScenePostProcessLibrary.CreateDefault();
    }
    internal static class WorldKeyboardWalkStorage
    {
        public const string Key = "keyboard_walk";

        /// <summary>
        /// Returns true only when the root is a JSON object whose keyboard_walk entry is the
        /// boolean true. Null, blank or malformed input, a non-object root, a false value and the
        /// string "true" all give false.
        /// </summary>
        public static bool Read(string postProcessJson)
        {
            if (string.IsNullOrWhiteSpace(postProcessJson))
            {
                return false;
            }

            try
            {
                return JsonNode.Parse(postProcessJson) is JsonObject root
                    && root[Key] is JsonValue value
                    && value.TryGetValue<bool>(out bool enabled)
                    && enabled;
            }
            catch (System.Text.Json.JsonException)
            {
                return false;
            }
        }

        public static string Write(string postProcessJson, bool enabled)
        {
            JsonObject root;
            try
            {
                // A root that parses to something other than an object, such as an array or the
                // literal null, is replaced by an empty object, and its content is dropped.
                root = JsonNode.Parse(string.IsNullOrWhiteSpace(postProcessJson) ? "{}" : postProcessJson) as JsonObject ?? [];
            }
            catch (System.Text.Json.JsonException)
            {
                root = [];
            }

            // Checked before any change so the disable branch can tell whether there is a key to
            // remove.
            bool hadValue = root.ContainsKey(Key);
            if (enabled)
            {
                // Other keys in the object are kept, so only the flag changes.
                root[Key] = true;
            }
            else if (hadValue)
            {
                // The key is removed rather than set to false, because Read already treats a
                // missing key as false.
                root.Remove(Key);
            }
            else
            {
                // 無効のままでキーも無ければ、保存済みJSONをそのまま返す。
                return postProcessJson;
            }

            // The object is serialized again, so whitespace and formatting may differ from the
            // input text.
            return root.ToJsonString();
        }
    }

    internal static class WorldAvatarEditPolicy
    {
        public static bool CanMove(
            string? senderUserId,
            string? targetUserId,
            string? controllerUserId,
            bool ownerCanMoveAll,
            bool membersCanMoveAll)
        {
            // A sender may always move their own avatar. Two null ids also compare equal under
            // string.Equals. Otherwise the controller depends on ownerCanMoveAll and everyone else
            // on membersCanMoveAll. For example, sender "a", target "b" and controller "a" with
            // ownerCanMoveAll true give true.
            return string.Equals(senderUserId, targetUserId, StringComparison.Ordinal)
                || (string.Equals(senderUserId, controllerUserId, StringComparison.Ordinal) && ownerCanMoveAll)
                || (!string.Equals(senderUserId, controllerUserId, StringComparison.Ordinal) && membersCanMoveAll);
        }
    }
    /// <summary>
    /// OutputShortSide defaults to 1080, KeyboardWalk to false, and YouTube to null.
    /// </summary>
    internal sealed record WorldSettingsDraft(
        string Name,
        WorldBackgroundChoice Background,
        int OutputWidth,
        int OutputHeight,
        int SyncFps,
        bool OwnerCanMoveAllAvatars,
        bool MembersCanMoveAllAvatars,
        int AvatarInitialHeight,
        WorldViewSettings View,
        int OutputShortSide = 1080,
        bool KeyboardWalk = false,
        WorldYouTubeSettings? YouTube = null);
