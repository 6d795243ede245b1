using System.Globalization;
using System.Numerics;
using System.Text;

namespace PribeZa;

/// <summary>
/// The motion log for finding hitches: a text file with the settings at its head, then one line per
/// frame of input (BeginFrame) and one per avatar drawn (NoteAvatar). It stops by itself after ten
/// minutes.
/// </summary>
internal static class WorldVrmMotionRecorder
{
    /// <summary>The input state of the frame being recorded; the world page fills it before BeginFrame.</summary>
    internal sealed class InputState
    {
        public long TickMs;
        public double QpcMs;
        public float PointerX, PointerY;
        public bool LeftButton, RightButton, Shift;
        public float HandDepth;
        public readonly bool[] HandKey = new bool[2];
        public readonly byte[] HandMode = new byte[2];
        public readonly Vector3[] HandTarget = new Vector3[2];
        public readonly float[] WristTwist = new float[2];
        public readonly float[] WristBend = new float[2];
        public readonly float[] WristSwing = new float[2];
        public readonly bool[] ReachOutside = new bool[2];
        public bool Grab;
        public int GrabAvatar = -1;
        public int GrabNode = -1;
        public float GrabPointX, GrabPointY;
        public bool GrabLockHead;
    }

    private const long MaxDurationMs = 10 * 60 * 1000;
    private static readonly object gate = new();
    private static StreamWriter? writer;
    private static long startedTickMs;
    private static readonly List<string> avatars = [];

    public static bool Active { get { lock (gate) return writer != null; } }
    public static string? FilePath { get; private set; }
    public static string? StoppedReason { get; private set; }
    public static int Frames { get; private set; }
    public static InputState Input { get; } = new();

    /// <summary>Opens a new log in the directory (a running one is stopped first) and returns its path.</summary>
    public static string Start(string directory, IEnumerable<(string, string)> settings, long tickMs)
    {
        Stop();
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, $"vrm_motion_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
        var opened = new StreamWriter(path, false, new UTF8Encoding(false));
        opened.WriteLine("# VRM motion log");
        foreach (var (key, value) in settings) opened.WriteLine($"# {key} = {value}");
        lock (gate)
        {
            writer = opened;
            FilePath = path;
            StoppedReason = null;
            Frames = 0;
            startedTickMs = tickMs;
            avatars.Clear();
        }
        return path;
    }

    /// <summary>Closes the log; the path of the file written, or null when none was running.</summary>
    public static string? Stop() => StopCore(null);

    private static string? StopCore(string? reason)
    {
        lock (gate)
        {
            if (writer == null) return null;
            writer.Dispose();
            writer = null;
            StoppedReason = reason;
            return FilePath;
        }
    }

    /// <summary>The number the log gives an avatar (its user id), or -1 for none.</summary>
    public static int IndexOf(string userId)
    {
        if (string.IsNullOrEmpty(userId)) return -1;
        lock (gate)
        {
            int index = avatars.IndexOf(userId);
            if (index >= 0) return index;
            avatars.Add(userId);
            return avatars.Count - 1;
        }
    }

    /// <summary>Writes the frame's input line; past ten minutes the log stops instead.</summary>
    public static void BeginFrame(long tickMs)
    {
        if (!Active) return;
        if (tickMs - startedTickMs > MaxDurationMs)
        {
            StopCore("10 分たちました");
            return;
        }
        var i = Input;
        var line = string.Create(CultureInfo.InvariantCulture,
            $"F\t{Frames}\t{i.TickMs}\t{i.QpcMs:F3}\t{i.PointerX:F1},{i.PointerY:F1}\t{(i.LeftButton ? "L" : "")}{(i.RightButton ? "R" : "")}{(i.Shift ? "S" : "")}\t{i.HandDepth:F3}" +
            $"\t{Hand(i, 0)}\t{Hand(i, 1)}\tgrab={(i.Grab ? 1 : 0)},{i.GrabAvatar},{i.GrabNode},{i.GrabPointX:F1},{i.GrabPointY:F1},{(i.GrabLockHead ? 1 : 0)}");
        lock (gate)
        {
            if (writer == null) return;
            writer.WriteLine(line);
            Frames++;
        }
    }

    private static string Hand(InputState i, int side) => string.Create(CultureInfo.InvariantCulture,
        $"{(i.HandKey[side] ? 1 : 0)},{i.HandMode[side]},{i.HandTarget[side].X:F3},{i.HandTarget[side].Y:F3},{i.HandTarget[side].Z:F3},{i.WristTwist[side]:F3},{i.WristBend[side]:F3},{i.WristSwing[side]:F3},{(i.ReachOutside[side] ? 1 : 0)}");

    /// <summary>Writes one drawn avatar: who, where, at what size, and the pose input it was drawn with.</summary>
    public static void NoteAvatar(string userId, bool isSelf, string path, string title, in WorldVrmPoseInput input,
        WorldVrmMotionOverlay? overlay, WorldVrmInstance instance, double x, double y, double width, double height,
        int surfaceWidth, int surfaceHeight, double clockMs, double qpcMs)
    {
        int index = IndexOf(userId);
        var line = string.Create(CultureInfo.InvariantCulture,
            $"A\t{index}\t{(isSelf ? "self" : "other")}\t{title}\t{path}\t{x:F1},{y:F1},{width:F1},{height:F1}\t{surfaceWidth}x{surfaceHeight}\t{clockMs:F3}\t{qpcMs:F3}\tmoving={(overlay != null ? 1 : 0)}\t{input}");
        lock (gate) writer?.WriteLine(line);
    }
}
