/*
 * Holds the small value types used by WorldVrmInstance: an accumulator for the centre of a
 * morph-driven region, and plain field records for arm layers, pushed vertices and skinned
 * vertices. MorphCentroid is filled by repeated Add calls and then read through Center and
 * HalfSpan. Because it is a struct, Add must be called on the stored value itself, since updating
 * a copy leaves the original unchanged.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace PribeZa
{
    internal sealed partial class WorldVrmInstance : IDisposable
    {
        // ArmBody is the positional record struct in WorldVrmInstance.ArmClearance.cs; its equality and Deconstruct come with it.

        private struct MorphCentroid
        {
            /// <summary>
            /// Weight stays zero until an Add contributes, so Center returns the zero vector
            /// instead of dividing by zero.
            /// </summary>
            public readonly bool Known => weight > 1e-9f;
            public readonly Vector3 Center => Known ? sum / weight : default;
            public void Add(
                VrmPrimitive p, int mesh, int vertex, Vector3 at,
                List<VrmMorphBind> binds)
            {
                if (binds == null)
                {
                    return;
                }
                // Each vertex's weight is the sum, over the binds for this mesh, of the length of
                // its morph delta times the bind's absolute weight. For example, a delta of (0,
                // 0.3, 0.4) has length 0.5, and with a bind weight of -2 it adds 1.0.
                float w = 0f;                                // total weight.
                foreach (var bind in binds)
                {
                    // The uint casts also reject negative morph indices, so binds for other meshes
                    // or with invalid indices are skipped.
                    if (bind.Mesh != mesh
                        || (uint)bind.Morph >= (uint)p.MorphPositions.Count)
                    {
                        continue;
                    }
                    var delta = p.MorphPositions[bind.Morph];
                    if (delta == null)
                    {
                        continue;
                    }
                    w += new Vector3(
                        delta[vertex * 3], delta[vertex * 3 + 1],
                        delta[vertex * 3 + 2]).Length() * MathF.Abs(bind.Weight);
                }
                // Vertices that the morphs barely move are dropped entirely, so they shift neither
                // Center nor HalfSpan.
                if (w < 1e-5f)
                {
                    return;
                }
                sum += at * w;
                weight += w;
                (points ??= new()).Add((at, w));
            }

            // the weighted mean of how far the verts are from the centre, measured along `axis`.
            public readonly float HalfSpan(Vector3 axis)
            {
                if (!Known || points == null)
                {
                    return 0f;
                }
                var c = Center;
                float s = 0f, w = 0f;
                // Points are weighted the same way as in Center. For example, two equal-weight
                // points at +1 and -1 along a unit axis give 1. The axis is not normalised here,
                // so a non-unit axis scales the result.
                foreach (var (p, ww) in points)
                {
                    s += MathF.Abs(Vector3.Dot(p - c, axis)) * ww;
                    w += ww;
                }
                return w > 0f ? s / w : 0f;
            }
            private Vector3 sum;
            private float weight;
            private List<(Vector3 p, float w)> points;
        }

        private struct ArmLayer
        {
            public HandAim Aim;
            public OtherAnchor Other;
            public Vector3 Target;
            public WorldVrmHandShape Shape;
            public PalmBlend Palm;
            public float Weight;
            public bool ByHand;
            public float Pull;
            public float WristTwist;
            public float WristBend;
            public float WristSwing;
            public float Stack;
            public float Floor;
        }

        internal struct PushVertex
        {
            public Vector4 A;
            public Vector4 B;
        }

        private struct SkinVertex
        {
            public Vector2 Uv;
            public ushort J0;
            public ushort J1;
            public ushort J2;
            public ushort J3;
            public Vector4 Weights;
        }
    }
}
