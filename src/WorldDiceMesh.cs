/*
 * Holds the immutable geometry of a die. The mesh stores vertex and index buffers, hull points,
 * and per-face arrays of normals, label up vectors, values and labels that share one face index.
 */
using System.Numerics;
using System.Runtime.InteropServices;
namespace PribeZa;

/// <summary>
/// サイコロ（素材アイテム）の3D 形状。
/// </summary>
sealed class WorldDiceMesh
{
    public required WorldDiceShape Shape { get; init; }
    public required Vertex[] Vertices { get; init; }
    public required uint[] Indices { get; init; }
    public required Vector3[] FaceNormals { get; init; }
    public required Vector3[] FaceUps { get; init; } // 面ラベルの上方向
    public required int[] FaceValues { get; init; }
    public required string[] FaceLabels { get; init; }
    public required Vector3[] Hull { get; init; }
    /// <summary>
    /// Returns the first face carrying the value, or face 0 when no face has it.
    /// </summary>
    public int FaceOf(int value) { var i = Array.IndexOf(FaceValues, value); return i < 0 ? 0 : i; } // 表示面 index（見つからなければ 0）

    /// <summary>
    /// Sequential layout keeps the fields in declared order in memory: 12 + 12 + 8 + 16 bytes per
    /// vertex.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Vertex { public Vector3 Position; public Vector3 Normal; public Vector2 LabelUv; public Vector4 Cell; }
}
