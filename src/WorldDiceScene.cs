using System.Numerics;

namespace PribeZa;

/// <summary>
/// How much room a dice frame takes around the item box, as fractions of the box's shorter side:
/// Spill on the left, right and bottom, Top above (a thrown die rises out of its box). Units is the
/// world width the shorter side stands for, CenterLift the height on the table the box centres on.
/// </summary>
internal readonly record struct WorldDiceFraming(float Spill, float Top, float Units, float CenterLift)
{
    /// <summary>The framed size in pixels for an item box, and the part of the table it shows.</summary>
    public (double Width, double Height, WorldDiceView View) Fit(double width, double height)
    {
        double floorBase = Math.Max(0.001, Math.Min(width, height));
        double framedWidth = width + Spill * floorBase * 2;
        double framedHeight = height + Spill * floorBase + Top * floorBase;
        float unitsPerPixel = Units / (float)floorBase;
        // The framed rect's centre lies (Spill - Top)/2 of the base below the box centre on screen.
        Vector3 toCamera = WorldDiceCamera.Default.ToCamera;
        Vector3 screenUp = Vector3.Normalize(Vector3.UnitY - toCamera * toCamera.Y);
        float down = (float)((Spill - Top) * floorBase / 2) * unitsPerPixel;
        var center = new Vector3(0, CenterLift, 0) - screenUp * down;
        return (framedWidth, framedHeight, new WorldDiceView(center, (float)framedWidth * unitsPerPixel));
    }

    /// <summary>The top margin as a fraction of the shorter side.</summary>
    public double TopSpill(double width, double height) => Top;
}

/// <summary>
/// The dice on the table: which solid a die item shows, how the frame is framed, and where each
/// die stands at a moment of its roll (seeded, so every member sees the same throw).
/// </summary>
internal static class WorldDiceScene
{
    private const float PairGap = 1.05f;

    /// <summary>The solid for a side count; a 100-sided die not drawn as a sphere is a tens and ones pair (D10Tens).</summary>
    public static WorldDiceShape ShapeOf(int sides, bool sphere100) => sides switch
    {
        2 => WorldDiceShape.Coin,
        4 => WorldDiceShape.D4,
        8 => WorldDiceShape.D8,
        10 => WorldDiceShape.D10,
        12 => WorldDiceShape.D12,
        20 => WorldDiceShape.D20,
        100 => sphere100 ? WorldDiceShape.D100Sphere : WorldDiceShape.D10Tens,
        _ => WorldDiceShape.D6,
    };

    /// <summary>A face of 1..100 as the tens and ones dice show it: 37 is (3, 7), 100 is (0, 0).</summary>
    public static (int Tens, int Ones) SplitHundred(int face) => (face % 100 / 10, face % 10);

    /// <summary>Rolling frames leave room for the bounce; resting ones only for the shadow.</summary>
    public static WorldDiceFraming Framing(WorldDiceShape shape, bool rolling)
    {
        float units = shape == WorldDiceShape.D10Tens ? 4.4f : 2.6f;
        return rolling ? new WorldDiceFraming(0.35f, 0.9f, units, 0.7f) : new WorldDiceFraming(0.12f, 0.12f, units, 0.7f);
    }

    /// <summary>
    /// Adds the pose of each die of the item at progress t (0 = thrown, 1 = at rest) to poses.
    /// The die flies in from rollFrom (in shorter sides from the box centre), bounces lower each
    /// time and turns onto the face that shows the result, facing the camera. A taller box
    /// (aspect over 1) throws higher.
    /// </summary>
    public static void Poses(Func<WorldDiceShape, WorldDiceMesh> meshOf, WorldDiceShape shape, int face, int seed,
        float t, WorldDiceCamera camera, List<(WorldDiceShape Shape, WorldDicePose Pose)> poses, Vector2 rollFrom, float aspect)
    {
        if (shape == WorldDiceShape.D10Tens)
        {
            var (tens, ones) = SplitHundred(face);
            poses.Add((WorldDiceShape.D10Tens, PoseOf(meshOf(WorldDiceShape.D10Tens), tens, seed, t, camera, rollFrom, aspect, -PairGap)));
            poses.Add((WorldDiceShape.D10Ones, PoseOf(meshOf(WorldDiceShape.D10Ones), ones, seed ^ 0x5bd1e995, t, camera, rollFrom, aspect, PairGap)));
            return;
        }
        poses.Add((shape, PoseOf(meshOf(shape), face, seed, t, camera, rollFrom, aspect, 0)));
    }

    private static WorldDicePose PoseOf(WorldDiceMesh mesh, int value, int seed, float t, WorldDiceCamera camera,
        Vector2 rollFrom, float aspect, float offsetX)
    {
        t = Math.Clamp(t, 0f, 1f);
        float scale = WorldDiceMeshes.DisplayScale(mesh.Shape);
        Quaternion rest = RestOrientation(mesh, value, seed, camera.ToCamera);
        // The throw: a seeded axis and a few turns unwound as the die slows.
        var axis = Vector3.Normalize(new Vector3(WorldDiceRoll3D.Unit(seed, 1) - 0.5f, WorldDiceRoll3D.Unit(seed, 2) - 0.5f, WorldDiceRoll3D.Unit(seed, 3) - 0.5f) + new Vector3(0.01f, 0, 0));
        float turns = 2f + 2f * WorldDiceRoll3D.Unit(seed, 4);
        float slow = 1 - MathF.Pow(1 - t, 3);
        Quaternion orientation = Quaternion.Normalize(Quaternion.CreateFromAxisAngle(axis, turns * MathF.Tau * (1 - slow)) * rest);
        // Bounces: three arcs, each lower, the last ending on the table at t = 0.8.
        float drop = 1.6f * Math.Clamp(aspect, 0.5f, 2f);
        float h = 0;
        if (t < 0.8f)
        {
            float u = t / 0.8f * 3f;
            int arc = Math.Min(2, (int)u);
            h = drop * MathF.Pow(0.35f, arc) * MathF.Sin((u - arc) * MathF.PI);
        }
        // Resting on the table: the lowest hull point of the turned die touches y = 0.
        float lowest = 0;
        foreach (var point in mesh.Hull) lowest = Math.Min(lowest, Vector3.Transform(point, orientation).Y);
        float from = Math.Min(1.2f, rollFrom.Length());
        Vector2 start = from > 0 ? Vector2.Normalize(rollFrom) * from * 2.6f : Vector2.Zero;
        var position = new Vector3(offsetX + start.X * (1 - slow), -lowest * scale + h, start.Y * (1 - slow));
        return new WorldDicePose(position, orientation, scale, Math.Clamp(h / drop, 0f, 1f));
    }

    /// <summary>The turn that shows the face of the value toward the camera, its label upright, give or take a seeded 0.3 rad.</summary>
    private static Quaternion RestOrientation(WorldDiceMesh mesh, int value, int seed, Vector3 toCamera)
    {
        int index = mesh.FaceOf(value);
        Quaternion toFace = Between(Vector3.Normalize(mesh.FaceNormals[index]), toCamera);
        Vector3 up = Vector3.Transform(mesh.FaceUps[index], toFace);
        Vector3 screenUp = Vector3.Normalize(Vector3.UnitY - toCamera * toCamera.Y);
        float angle = MathF.Atan2(Vector3.Dot(Vector3.Cross(up, screenUp), toCamera), Vector3.Dot(up, screenUp));
        angle += (WorldDiceRoll3D.Unit(seed, 5) - 0.5f) * 0.6f;
        return Quaternion.Normalize(Quaternion.CreateFromAxisAngle(toCamera, angle) * toFace);
    }

    private static Quaternion Between(Vector3 from, Vector3 to)
    {
        float dot = Vector3.Dot(from, to);
        if (dot > 0.99999f) return Quaternion.Identity;
        if (dot < -0.99999f)
        {
            var side = Math.Abs(from.X) < 0.9f ? Vector3.UnitX : Vector3.UnitY;
            return Quaternion.CreateFromAxisAngle(Vector3.Normalize(Vector3.Cross(from, side)), MathF.PI);
        }
        return Quaternion.Normalize(Quaternion.CreateFromAxisAngle(Vector3.Normalize(Vector3.Cross(from, to)), MathF.Acos(dot)));
    }
}
