/*
 * Holds process-wide settings for trial VRM avatars: a model path per user id, with the local
 * avatar falling back to a path from an environment variable, plus penetration settings per model
 * key, status text per user, and the last desktop pointer position. Dictionary and pointer state
 * is read and written under one lock, and readers get copies rather than live collections.
 * Snapshot gathers these values into one anonymous object.
 */
namespace PribeZa;

using System;
using System.Collections.Generic;
using System.Numerics;

internal sealed record WorldVrmPenetrationModel(
    string Key,
    string Title,
    WorldVrmPenetration Level,
    bool SkirtFollow,
    int SkirtRoots);

internal static class WorldVrmTrial
{
    private static readonly object gate = new();
    private static readonly Dictionary<string, string> byUser = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, string> status = new(StringComparer.Ordinal);
    /// <summary>
    /// Read once when the type initializes; it is empty when the variable is unset.
    /// </summary>
    private static string selfPath = Environment.GetEnvironmentVariable("SYNCUESONG_VRM_TRIAL") ?? "";
    public static bool ForceOutline { get; set; } = false;
    public static bool Springs { get; set; } = true;
    public static bool Penetration { get; set; } = true;
    private static readonly Dictionary<string, WorldVrmPenetrationModel> penetrationByModel = new(StringComparer.Ordinal);
    public static WorldVrmLookMode LookMode { get; set; } = WorldVrmLookMode.Auto;
    public static bool LookOutsideWindow { get; set; } = true;
    public static string FigureBeforeVrm { get; set; } = "";
    public static WorldVrmFraming Framing { get; set; } = WorldVrmFraming.FullBody;

    // === 手動トラッキング(掴んで引く) ===
    public static bool HandKeysMatchScreen { get; set; } = true;
    public static bool HandMouseRelative { get; set; }
    public static float HandMouseSpeed { get; set; } = 1.0f;
    public static WorldVrmGrip HandGrip { get; set; } = WorldVrmGrip.Palm;
    public static WorldVrmGrip HandGripBoth { get; set; } = WorldVrmGrip.Fingertip;

    public static bool HideCursorWhileHand { get; set; } = true;

    private static Vector2 desktopPointer;
    /// <summary>
    /// A far-past sentinel meaning "never moved". Because it is halved, subtracting it from a
    /// non-negative time below 2^62 stays within long range.
    /// </summary>
    private static long desktopPointerMovedMs = long.MinValue / 2;
    private static bool desktopPointerIgnored;

    public static string PathFor(WorldAvatarState avatar)
    {
        lock (gate)
        {
            // An explicit per-user path wins, even for the local avatar. Only the local avatar
            // falls back to selfPath, and everyone else gets an empty string.
            if (byUser.TryGetValue(avatar.UserId, out var p)) return p;
            return avatar.IsSelf ? selfPath : "";
        }
    }

    public static string ModelKey(string path)
        => path.StartsWith("vrmcache:", StringComparison.Ordinal) ? path["vrmcache:".Length..] : path;

    public static WorldVrmPenetration PenetrationFor(string path)
    {
        // The global switch overrides any per-model level. A model with no entry gets Standard.
        if (!Penetration) return WorldVrmPenetration.Off;
        lock (gate)
            return penetrationByModel.TryGetValue(ModelKey(path), out var model) ? model.Level : WorldVrmPenetration.Standard;
    }

    public static bool SkirtFollowFor(string path)
    {
        if (!Penetration) return false;
        // Follow is on only if an entry exists, its level is not Off, and its flag is set.
        lock (gate)
            return penetrationByModel.TryGetValue(ModelKey(path), out var model)
                && model.Level != WorldVrmPenetration.Off
                && model.SkirtFollow;
    }

    public static void NoteModel(string path, string title, int skirtRoots)
    {
        var key = ModelKey(path);
        lock (gate)
        {
            if (penetrationByModel.TryGetValue(key, out var model))
            {
                // Because && binds tighter than ||, the entry is rewritten when a non-empty title
                // differs or when the skirt root count changes. An empty title never erases a
                // stored one, and the level and follow flag are always kept.
                if (model.Title != title && title.Length > 0 || model.SkirtRoots != skirtRoots)
                {
                    penetrationByModel[key] = model with
                    {
                        Title = title.Length > 0 ? title : model.Title,
                        SkirtRoots = skirtRoots,
                    };
                }
                return;
            }

            // The first sighting of a model starts at Standard with skirt follow off.
            penetrationByModel[key] = new WorldVrmPenetrationModel(
                key, title, WorldVrmPenetration.Standard, false, skirtRoots);
        }
    }

    public static void SetPenetrationLevel(string key, WorldVrmPenetration level)
    {
        // Entry reads the dictionary without locking, so it is only called inside the lock.
        // Setting a value for an unseen key creates a default entry with SkirtRoots -1.
        lock (gate) penetrationByModel[key] = Entry(key) with { Level = level };
    }

    public static void SetSkirtFollow(string key, bool follow)
    {
        lock (gate) penetrationByModel[key] = Entry(key) with { SkirtFollow = follow };
    }

    private static WorldVrmPenetrationModel Entry(string key)
        => penetrationByModel.TryGetValue(key, out var model)
            ? model
            : new WorldVrmPenetrationModel(key, "", WorldVrmPenetration.Standard, false, -1);

    public static List<WorldVrmPenetrationModel> PenetrationModels()
    {
        // Returns a copy, so callers can iterate it without holding the lock.
        lock (gate) return [.. penetrationByModel.Values];
    }

    public static void LoadPenetrationModels(
        IEnumerable<(string Key, string Title, WorldVrmPenetration Level, bool SkirtFollow)> models)
    {
        lock (gate)
        {
            // Replaces every entry. Empty keys are skipped, a later duplicate key overwrites an
            // earlier one, and skirt roots stay -1 until NoteModel reports them.
            penetrationByModel.Clear();
            foreach (var (key, title, level, follow) in models)
                if (key.Length > 0) penetrationByModel[key] = new WorldVrmPenetrationModel(
                    key, title, level, follow, SkirtRoots: -1);
        }
    }

    public static void SetDesktopPointer(Vector2 world, long nowMs)
    {
        // A fresh position also clears the ignored flag set by ForgetDesktopPointer.
        lock (gate) { desktopPointer = world; desktopPointerMovedMs = nowMs; desktopPointerIgnored = false; }
    }

    public static void ForgetDesktopPointer()
    {
        lock (gate)
        {
            // Keeps the last position but resets its time to the "never moved" sentinel.
            desktopPointerMovedMs = long.MinValue / 2;
            desktopPointerIgnored = true;
        }
    }

    public static bool DesktopPointerIgnored { get { lock (gate) return desktopPointerIgnored; } }
    public static (Vector2 Position, long MovedMs) DesktopPointer { get { lock (gate) return (desktopPointer, desktopPointerMovedMs); } }

    public static bool HasAny { get { lock (gate) return byUser.Count > 0 || selfPath.Length > 0; } }

    public static void Set(string userId, string path)
    {
        lock (gate)
        {
            // A null or empty path removes the user's override, so PathFor falls back again.
            if (string.IsNullOrEmpty(path)) byUser.Remove(userId); else byUser[userId] = path;
        }
    }

    public static void SetSelf(string path) { lock (gate) selfPath = path ?? ""; }

    public static void ReportStatus(string userId, string text) { lock (gate) status[userId] = text; }

    public static string StatusOf(string userId)
        { lock (gate) return status.TryGetValue(userId, out var s) ? s : ""; }

    public static object Snapshot()
    {
        lock (gate)
        {
            // The local copy shadows the field, and every value is captured inside one lock
            // acquisition.
            var selfPath = WorldVrmTrial.selfPath;
            var forceOutline = ForceOutline;
            var springs = Springs;
            var penetration = Penetration;
            // PenetrationModels takes the same lock again; Monitor locks are reentrant, so this
            // does not block. Enum values are turned into strings.
            var models = PenetrationModels().ConvertAll(m => new { m.Key, m.Title, Level = m.Level.ToString(), m.SkirtFollow, m.SkirtRoots });
            var lookMode = LookMode.ToString();
            var lookOutside = LookOutsideWindow;
            var framing = Framing.ToString();
            // Copies the dictionaries so the returned object does not change with later Set or
            // ReportStatus calls.
            var byUserSnapshot = new Dictionary<string, string>(byUser);
            var statusSnapshot = new Dictionary<string, string>(status);
            return new
            {
                SelfPath = selfPath,
                ForceOutline = forceOutline,
                Springs = springs,
                Penetration = penetration,
                PenetrationModels = models,
                LookMode = lookMode,
                LookOutsideWindow = lookOutside,
                Framing = framing,
                HandKeysMatchScreen,
                HandMouseRelative,
                HandMouseSpeed,
                ByUser = byUserSnapshot,
                Status = statusSnapshot,
            };
        }
    }
}
