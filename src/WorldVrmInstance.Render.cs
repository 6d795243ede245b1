/*
 * Draws a posed VRM model with Direct3D 11 into a Win2D render target. Render first calls
 * PrepareSurface: it sizes the surface and, when the aspect or framing changes, poses the rest rig
 * and reframes the camera. It then applies the live turn and walk shear to the view, poses the
 * model, rebuilds the joint palettes, rewrites morphed vertex streams and uploads the palettes.
 * Opaque draws, outlines, the prop and blended draws go into a 4x MSAA target, which is resolved
 * into the canvas texture. The world matrices, joint palettes, view matrices and frame sizes are
 * shared by these steps, so UpdateJoints must follow each Pose before bounds or uploads read the
 * palettes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using System.Runtime.InteropServices;
using Microsoft.Graphics.Canvas;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Windows.Graphics.DirectX;
using Buffer = System.Buffer;
using D3D11BindFlags = Vortice.Direct3D11.BindFlags;
using D3D11ResourceUsage = Vortice.Direct3D11.ResourceUsage;
using D3D11ResourceOptionFlags = Vortice.Direct3D11.ResourceOptionFlags;
using D3D11CpuAccessFlags = Vortice.Direct3D11.CpuAccessFlags;
using D3D11MapMode = Vortice.Direct3D11.MapMode;
using DxgiFormat = Vortice.DXGI.Format;

namespace PribeZa;

internal sealed partial class WorldVrmInstance : IDisposable
{
    /// <summary>
    /// Builds three vertex streams per primitive. Stream 0 holds position and normal (6 floats, 24
    /// bytes per vertex). Stream 1 holds the UV, four joint indices and four weights. Stream 2
    /// starts as a zeroed PushVertex array. Joints and weights are copied only when both arrays
    /// exist; otherwise they stay zero.
    /// </summary>
    private VertexSet CreateVertexSet(VrmPrimitive primitive, int mesh)
    {
        int count = primitive.VertexCount;
        var skin = new SkinVertex[count];
        for (int i = 0; i < count; i++)
        {
            // UVs are read in pairs, so Uvs must hold at least 2 * VertexCount floats.
            skin[i].Uv = new Vector2(primitive.Uvs[i * 2], primitive.Uvs[i * 2 + 1]);
            if (primitive.Joints != null && primitive.Weights != null)
            {
                // Four influences per vertex: vertex 3 reads slots 12 to 15 of Joints and Weights.
                int offset = i * 4;
                skin[i].J0 = primitive.Joints[offset];
                skin[i].J1 = primitive.Joints[offset + 1];
                skin[i].J2 = primitive.Joints[offset + 2];
                skin[i].J3 = primitive.Joints[offset + 3];
                skin[i].Weights = new Vector4(primitive.Weights[offset], primitive.Weights[offset + 1],
                    primitive.Weights[offset + 2], primitive.Weights[offset + 3]);
            }
        }

        bool hasMorphs = primitive.MorphPositions.Count > 0;
        // The 6-float layout gives the 24-byte stride that Submit binds for stream 0.
        float[] baseData = new float[count * 6];
        FillBase(primitive, baseData);
        // Morphing primitives get a dynamic stream that is rewritten when the
        // weights move; the rest keep their rest positions in a static one.
        ID3D11Buffer stream0;
        if (!hasMorphs)
        {
            stream0 = gpu.Device.CreateBuffer(baseData.AsSpan(), D3D11BindFlags.VertexBuffer);
        }
        else
        {
            // count * 24 bytes is exactly baseData's size (count * 6 floats * 4 bytes), so
            // UpdateMorphs can copy the whole scratch array into this buffer.
            var description = new BufferDescription((uint)(count * 24), D3D11BindFlags.VertexBuffer,
                D3D11ResourceUsage.Dynamic, D3D11CpuAccessFlags.Write);
            stream0 = gpu.Device.CreateBuffer(description);
        }

        // Morphing sets keep baseData as their scratch array and start with Uploaded false. The
        // dynamic buffer has no contents yet, so the first UpdateMorphs writes it even while every
        // weight is zero.
        return new VertexSet
        {
            Source = primitive,
            Mesh = mesh,
            Stream0 = stream0,
            Stream1 = gpu.Device.CreateBuffer(skin.AsSpan(), D3D11BindFlags.VertexBuffer),
            Stream2 = gpu.Device.CreateBuffer(new PushVertex[count].AsSpan(), D3D11BindFlags.VertexBuffer),
            HasMorphs = hasMorphs,
            Scratch = hasMorphs ? baseData : Array.Empty<float>(),
            LastWeights = new float[primitive.MorphPositions.Count],
            Uploaded = !hasMorphs,
        };
    }

    /// <summary>
    /// Interleaves position then normal, so vertex v fills scratch[v*6] to scratch[v*6+5]. For v =
    /// 2, Positions[6..8] go to slots 12 to 14 and Normals[6..8] go to slots 15 to 17.
    /// </summary>
    private static void FillBase(VrmPrimitive primitive, float[] scratch)
    {
        int count = primitive.VertexCount;
        for (int v = 0; v < count; v++)
        {
            scratch[v * 6] = primitive.Positions[v * 3];
            scratch[v * 6 + 1] = primitive.Positions[v * 3 + 1];
            scratch[v * 6 + 2] = primitive.Positions[v * 3 + 2];
            scratch[v * 6 + 3] = primitive.Normals[v * 3];
            scratch[v * 6 + 4] = primitive.Normals[v * 3 + 1];
            scratch[v * 6 + 5] = primitive.Normals[v * 3 + 2];
        }
    }

    /// <summary>
    /// For each morphing set, compares its mesh's current weights with the last uploaded ones and
    /// rebuilds the stream only when one differs or nothing has been uploaded yet. A weights array
    /// shorter than the target count reads as zero past its end.
    /// </summary>
    private unsafe void UpdateMorphs()
    {
        ID3D11DeviceContext context = gpu.Context;
        foreach (VertexSet set in vertexSets)
        {
            if (!set.HasMorphs) continue;
            float[]? weights = morphWeights[set.Mesh];
            bool dirty = !set.Uploaded;
            // Stops at the first difference. Weights beyond the primitive's target count are never
            // looked at.
            for (int i = 0; !dirty && i < set.LastWeights.Length; i++)
                dirty = (i < weights.Length ? weights[i] : 0f) != set.LastWeights[i];
            if (!dirty) continue;

            VrmPrimitive source = set.Source;
            float[] scratch = set.Scratch;
            // Fresh from rest every time: measured in place, the deltas would
            // keep their old weighting.
            FillBase(source, scratch);
            int count = source.VertexCount;
            // Each positive weight adds weight times delta. With w = 0.5 and a Y delta of 0.2, the
            // vertex moves up 0.1. Weights of zero or below are still recorded in LastWeights but
            // add nothing.
            for (int t = 0; t < set.LastWeights.Length; t++)
            {
                float w = t < weights.Length ? weights[t] : 0f;
                set.LastWeights[t] = w;
                if (w <= 0f) continue;
                // A target whose position or normal deltas are null leaves that half of the vertex
                // untouched.
                float[]? positions = source.MorphPositions[t];
                float[]? normals = source.MorphNormals[t];
                for (int v = 0; v < count; v++)
                {
                    if (positions != null)
                    {
                        scratch[v * 6] += positions[v * 3] * w;
                        scratch[v * 6 + 1] += positions[v * 3 + 1] * w;
                        scratch[v * 6 + 2] += positions[v * 3 + 2] * w;
                    }
                    if (normals != null)
                    {
                        scratch[v * 6 + 3] += normals[v * 3] * w;
                        scratch[v * 6 + 4] += normals[v * 3 + 1] * w;
                        scratch[v * 6 + 5] += normals[v * 3 + 2] * w;
                    }
                }
            }
            // WriteDiscard drops the old contents, so the full scratch array is copied every time
            // rather than only the changed vertices.
            MappedSubresource mapped = context.Map(set.Stream0, D3D11MapMode.WriteDiscard);
            fixed (float* source4 = scratch)
                Buffer.MemoryCopy(source4, (void*)mapped.DataPointer, scratch.Length * 4L, scratch.Length * 4L);
            context.Unmap(set.Stream0);
            set.Uploaded = true;
        }
    }

    /// <summary>
    /// Copies each skin's palette into its joint buffer at 64 bytes per matrix, skipping skins that
    /// have no buffer. It runs after UpdateJoints so the shader reads this frame's palette.
    /// </summary>
    private unsafe void UploadJoints()
    {
        ID3D11DeviceContext context = gpu.Context;
        for (int s = 0; s < jointBuffers.Length; s++)
        {
            ID3D11Buffer? buffer = jointBuffers[s];
            if (buffer == null) continue;
            MappedSubresource mapped = context.Map(buffer, D3D11MapMode.WriteDiscard);
            fixed (Matrix4x4* matrices = jointMatrices[s])
                Buffer.MemoryCopy(matrices, (void*)mapped.DataPointer,
                    jointMatrices[s].Length * 64L, jointMatrices[s].Length * 64L);
            context.Unmap(buffer);
        }
    }

    /// <summary>
    /// Skinned extent under the current pose, inside the frozen rig.
    /// </summary>
    private (Vector3 min, Vector3 max) SkinnedBounds()
    {
        // Bounds start inverted so the first vertex sets both corners. If no draw adds a vertex,
        // min.X stays above max.X, and Frame checks for that.
        Vector3 min = new(float.MaxValue);
        Vector3 max = new(float.MinValue);
        var cache = new HashSet<(VertexSet, int, int)>();
        foreach (Draw draw in draws)
        {
            // Draws sharing one vertex set and skin are walked only once.
            if (!cache.Add((draw.Set, draw.Skin, draw.Skin >= 0 ? -1 : draw.Node))) continue;
            // Reads the primitive's rest positions, without morph deltas applied.
            VrmPrimitive primitive = draw.Set.Source;
            int count = primitive.VertexCount;
            for (int i = 0; i < count; i++)
            {
                // Weighted blend of the joint matrices by the primitive's own
                // weights; unskinned draws use their node's world matrix.
                Vector3 position = new(primitive.Positions[i * 3],
                    primitive.Positions[i * 3 + 1], primitive.Positions[i * 3 + 2]);
                Matrix4x4 pose;
                if (draw.Skin >= 0)
                {
                    Matrix4x4[] palette = jointMatrices[draw.Skin];
                    // Skinned draws are assumed to carry joints and weights. The blend adds the
                    // matrices themselves, not the transformed points, and that gives the same
                    // result for an affine transform.
                    // Joint slots past the skin's joint list are left out.
                    pose = primitive.SkinningAt(i, palette);
                }
                else
                {
                    pose = world[draw.Node];
                }
                // The GLB keeps its own root yaw; put the model where the rest
                // of the room sees it. Per vertex, so both the framing box and
                // the turn pivot below are in the same space.
                Vector3 v = Vector3.Transform(Vector3.Transform(position, pose), rootYaw);
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
        }
        return (min, max);
    }

    /// <summary>
    /// Builds each skin's palette as inverse bind matrix times the joint's world matrix, which
    /// gives row-vector order: bind space first, then world. The unsigned cast sends negative node
    /// indices past world.Length as well, so node -1 also falls back to identity.
    /// </summary>
    private void UpdateJoints()
    {
        for (int s = 0; s < Model.Skins.Count; s++)
        {
            VrmSkin skin = Model.Skins[s];
            Matrix4x4[] palette = jointMatrices[s];
            for (int j = 0; j < skin.Joints.Count; j++)
            {
                int node = skin.Joints[j];
                palette[j] = (uint)node < (uint)world.Length
                    ? skin.InverseBindMatrices[j] * world[node]
                    : Matrix4x4.Identity;
            }
        }
    }

    /// <summary>
    /// Fixes the camera for the layout's aspect and framing: the crown under
    /// the top edge, the bottom at the feet, the knees or the chest, and for
    /// the full body wide enough that the arms stay in view.
    /// </summary>
    private void Frame(float aspect, WorldVrmFraming mode)
    {
        // Runs against the rest pose set up by PrepareSurface, so world and the palettes describe
        // that pose here.
        FrameCountForTest++;
        var (min, max) = SkinnedBounds();
        if (min.X > max.X)
        {
            // Empty bounds fall back to a 1 by 1.7 by 1 box standing on the floor.
            min = new Vector3(-0.5f, 0f, -0.5f);
            max = new Vector3(0.5f, 1.7f, 0.5f);
        }
        bodyHeight = max.Y - min.Y;
        if (Model.HumanBones.TryGetValue("head", out int headNode))
        {
            // eyeHeight is 40% of the head-to-crown distance, clamped to 0.02 to 0.15. A crown at
            // 1.6 and a head at 1.45 give 0.06, and headTopHeight is 0.15. If the head matrix
            // cannot be inverted, restHeadInverse becomes identity.
            eyeHeight = Math.Clamp((max.Y - world[headNode].Translation.Y) * 0.4f, 0.02f, 0.15f);
            headTopHeight = Math.Clamp(max.Y - world[headNode].Translation.Y, 0.05f, 0.6f);
            if (!Matrix4x4.Invert(world[headNode], out restHeadInverse))
                restHeadInverse = Matrix4x4.Identity;
        }
        // The crown sits a couple of percent below the top edge.
        float top = max.Y + bodyHeight * 0.02f;
        // Each bottom edge sits slightly below its landmark bone, with a fixed fraction of body
        // height standing in when the bone is missing. For bounds 0 to 1.6, full body gives top
        // 1.632 and bottom -0.016, a height of 1.648.
        float bottom = mode switch
        {
            WorldVrmFraming.KneeUp => BoneY("leftLowerLeg", min.Y + bodyHeight * 0.28f) - bodyHeight * 0.03f,
            WorldVrmFraming.BustUp => BoneY(Model.HumanBones.ContainsKey("upperChest") ? "upperChest" : "chest", min.Y + bodyHeight * 0.7f) - bodyHeight * 0.06f,
            _ => min.Y - bodyHeight * 0.01f,
        };
        float height = top - bottom;
        float width = height * aspect;
        float neededWidth = (max.X - min.X) * 1.08f;
        // Only full-body framing widens, to 108% of the X span. With a 1.5 span, aspect 0.5 and
        // height 1.648, the width grows from 0.824 to 1.62 and the height to 3.24. Because centerY
        // is bottom plus half the height, the extra room goes above the head.
        if (mode == WorldVrmFraming.FullBody && neededWidth > width)
        {
            width = neededWidth;
            height = width / aspect;
        }
        // Bust framing centres on the head; the others on the bounds.
        float centerX = mode == WorldVrmFraming.BustUp ? BoneX("head", (min.X + max.X) / 2f) : (min.X + max.X) / 2f;
        float centerY = bottom + height / 2f;
        // Back enough for the whole model to stay in front of the camera
        // whichever way it faces.
        float depth = Math.Max(max.Z - min.Z, 1f) * 4f;
        Matrix4x4 look = Matrix4x4.CreateLookAt(
            new Vector3(centerX, centerY, max.Z + depth / 2f), new Vector3(centerX, centerY, 0f), Vector3.UnitY);
        // The projection is orthographic, so width and height are world units, not angles.
        Matrix4x4 proj = Matrix4x4.CreateOrthographic(width, height, 0.01f, depth * 2f);

        frameLookAt = look;
        // The pivot is the rest hips position after root yaw, dropped to the floor, so turns spin
        // about a vertical axis through the hips.
        turnPivot = Model.HumanBones.TryGetValue("hips", out int hips)
            ? Vector3.Transform(restWorldPositions[hips], rootYaw)
            : Vector3.Zero;
        turnPivot.Y = 0f;
        frameProj = proj;
        // Resets the turn before ApplyView. PrepareSurface then sees any nonzero live turn as a
        // change and rebuilds the view with it.
        appliedTurn = 0f;
        ApplyView();
        frameAspect = aspect;
        frameWidth = width;
        frameHeight = height;
        framing = mode;
        framed = true;
        ComputeReachPadding();

        // Both helpers read a bone's world position after root yaw and use the fallback when the
        // model lacks that bone.
        float BoneY(string name, float fallback)
        {
            if (!Model.HumanBones.TryGetValue(name, out int node)) return fallback;
            return Vector3.Transform(world[node].Translation, rootYaw).Y;
        }

        float BoneX(string name, float fallback)
        {
            if (!Model.HumanBones.TryGetValue(name, out int node)) return fallback;
            return Vector3.Transform(world[node].Translation, rootYaw).X;
        }
    }

    private void ApplyView()
    {
        // The walk's shear, applied about the turn pivot.
        var shear = Matrix4x4.Identity;
        // With row vectors, M32 adds Z times M32 to Y, so each point shifts in Y by
        // -walkShearApplied times its Z.
        shear.M32 = -walkShearApplied;
        view = Matrix4x4.CreateFromQuaternion(rootYaw)
             * Matrix4x4.CreateTranslation(-turnPivot)
             * Matrix4x4.CreateRotationY((ViewYawForTest + appliedTurn) * MathF.PI / 180f)
             * shear
             * Matrix4x4.CreateTranslation(turnPivot)
             * frameLookAt;
        // Matrix order reads left to right: root yaw, pivot to origin, turn in degrees converted
        // to radians, shear, pivot back, then the framing camera.
        viewProj = view * frameProj;
    }

    internal float AppliedTurnForTest => appliedTurn;

    /// <summary>
    /// The clip's turn in degrees, wrapped to [-180, 180) and eased in and out
    /// with the clip weight.
    /// </summary>
    private static float ClipTurn(WorldVrmMotionOverlay? overlay)
    {
        WorldVrmClip? clip = overlay?.Clip;
        if (clip?.Turn is not { Length: > 0 } || overlay!.ClipWeight <= 0f) return 0f;
        float yaw = WorldVrmClipSampler.Sample(clip.Turn, overlay.ClipTime, clip.Loop, clip.Duration);
        // Wraps to [-180, 180). 190 gives floor(370/360) = 1, so it becomes -170. 180 also becomes
        // -180.
        yaw -= 360f * MathF.Floor((yaw + 180f) / 360f);
        float w = Math.Clamp(overlay.ClipWeight, 0f, 1f);
        // Smoothstep on the clamped weight: w = 0.5 keeps half the turn, and w = 0.25 keeps
        // 0.15625 of it.
        return yaw * w * w * (3f - 2f * w);
    }

    private void EnsureSurface(int width, int height)
    {
        // Keeps the current resources when the size matches; otherwise every surface resource is
        // rebuilt together.
        if (surface != null && surface.SizeInPixels.Width == width && surface.SizeInPixels.Height == height)
            return;
        ReleaseSurface();
        surface = new CanvasRenderTarget(gpu.CanvasDevice, width, height, 96f,
            DirectXPixelFormat.B8G8R8A8UIntNormalized, CanvasAlphaMode.Premultiplied);
        // Takes the canvas target's underlying D3D11 texture, which receives the resolved MSAA
        // image at the end of Render.
        surfaceTexture = new ID3D11Texture2D(
            WorldVrmInterop.GetDxgiInterface(surface, typeof(ID3D11Texture2D).GUID));
        var description = new Texture2DDescription(DxgiFormat.B8G8R8A8_UNorm, (uint)width, (uint)height, 1, 1,
            D3D11BindFlags.RenderTarget, D3D11ResourceUsage.Default, D3D11CpuAccessFlags.None, 4, 0);
        // Colour and depth share the surface size and a 4x sample count, as ResolveSubresource and
        // OMSetRenderTargets require.
        msaaColor = gpu.Device.CreateTexture2D(description);
        msaaView = gpu.Device.CreateRenderTargetView(msaaColor);
        description = new Texture2DDescription(DxgiFormat.D32_Float, (uint)width, (uint)height, 1, 1,
            D3D11BindFlags.DepthStencil, D3D11ResourceUsage.Default, D3D11CpuAccessFlags.None, 4, 0);
        depth = gpu.Device.CreateTexture2D(description);
        depthView = gpu.Device.CreateDepthStencilView(depth);
    }

    /// <summary>
    /// Disposes views before their textures and the interop texture before the canvas target.
    /// Nulling each field makes EnsureSurface rebuild, and makes repeated calls do nothing further.
    /// </summary>
    private void ReleaseSurface()
    {
        depthView?.Dispose();
        depthView = null;
        depth?.Dispose();
        depth = null;
        msaaView?.Dispose();
        msaaView = null;
        msaaColor?.Dispose();
        msaaColor = null;
        surfaceTexture?.Dispose();
        surfaceTexture = null;
        surface?.Dispose();
        surface = null;
    }

    private unsafe void UploadTextures()
    {
        // Runs once per instance. The flag is set before the loop begins.
        if (texturesUploaded) return;
        texturesUploaded = true;
        ID3D11DeviceContext context = gpu.Context;
        for (int i = 0; i < asset.Images.Length; i++)
        {
            WorldVrmAsset.DecodedImage image = asset.Images[i];
            // A mip count of 0 asks for a full chain. GenerateMips needs both the RenderTarget
            // bind flag and the GenerateMips option.
            var description = new Texture2DDescription(DxgiFormat.B8G8R8A8_UNorm,
                (uint)image.Width, (uint)image.Height, 1, 0,
                D3D11BindFlags.ShaderResource | D3D11BindFlags.RenderTarget,
                D3D11ResourceUsage.Default, D3D11CpuAccessFlags.None, 1, 0,
                D3D11ResourceOptionFlags.GenerateMips);
            ID3D11Texture2D texture = gpu.Device.CreateTexture2D(description);
            fixed (byte* pixels = image.Bgra)
                context.UpdateSubresource(texture, 0, null, (nint)pixels, (uint)(image.Width * 4), 0);
            ID3D11ShaderResourceView textureView = gpu.Device.CreateShaderResourceView(texture);
            context.GenerateMips(textureView);
            textures[i] = texture;
            textureViews[i] = textureView;
        }
    }

    /// <summary>
    /// Public entry that discards the adjusted size and the returned matrix.
    /// </summary>
    public void PrepareSurface(int width, int height, in WorldVrmPoseInput input, int maxSide = 2048) =>
        PrepareSurface(ref width, ref height, in input, maxSide);

    private Matrix4x4 PrepareSurface(ref int width, ref int height, in WorldVrmPoseInput input, int maxSide)
    {
        (width, height) = FitSurface(width, height, maxSide);
        float aspect = (float)width / height;
        // Reframes on the first call, when the aspect moves by more than 0.001, or when the
        // framing mode changes.
        if (!framed || Math.Abs(frameAspect - aspect) > 0.001f || framing != input.Framing)
        {
            // Framed in a fixed rest pose, so the camera does not follow the
            // live motion.
            var restInput = new WorldVrmPoseInput(0d, 0f, false, input.Seed, default, false, true, false, default,
                WorldVrmFraming.FullBody, false, 1f, 1f, default, false, 1f, null, WorldVrmIdlePose.Classic, 0u,
                null, null, default, float.NaN, false, null, false, true, default);
            // UpdateJoints must follow Pose so that SkinnedBounds inside Frame reads the rest
            // palette. Render poses the live input again afterwards.
            Pose(in restInput, false);
            UpdateJoints();
            Frame(aspect, input.Framing);
        }

        // Adds the motion's own turn to the eased clip turn. A non-finite sum is treated as no
        // turn.
        float turn = (input.Motion?.TurnDegrees ?? 0f) + ClipTurn(input.Motion);
        if (!float.IsFinite(turn)) turn = 0f;
        float shear = WalkShear;
        // Exact comparison: the view is rebuilt only when the turn or shear actually changed.
        if (turn != appliedTurn || shear != walkShearApplied)
        {
            appliedTurn = turn;
            walkShearApplied = shear;
            ApplyView();
        }

        // ApplyPadding may change width and height, so EnsureSurface runs afterwards and the
        // surface matches the padded size.
        Matrix4x4 viewProjection = ApplyPadding(input.Reach || PropReach(input.Motion), PropReach(input.Motion),
            ref width, ref height, maxSide);
        EnsureSurface(width, height);
        return viewProjection;
    }

    public void Render(int width, int height, in WorldVrmPoseInput input, int maxSide = 2048)
    {
        long start = Stopwatch.GetTimestamp();
        // Taken before PrepareSurface changes height. The floor of 1 keeps forcedWidth finite.
        int layoutHeight = Math.Max(height, 1);
        Matrix4x4 viewProjection = PrepareSurface(ref width, ref height, in input, maxSide);
        UploadTextures();

        long poseStart = Stopwatch.GetTimestamp();
        Pose(in input, true);
        UpdateJoints();
        UpdateProp(input.Motion);
        // Pose timing covers posing, palettes and the prop; LastRenderTicks covers the whole call.
        LastPoseTicks = Stopwatch.GetTimestamp() - poseStart;

        ID3D11DeviceContext context = gpu.Context;
        // Morphs and joint buffers are uploaded only after Pose and UpdateJoints have run for this
        // frame.
        UpdateMorphs();
        UploadJoints();
        UpdateVertexPush();
        context.VSSetConstantBuffer(2, gpu.DrawConstants);
        context.VSSetConstantBuffer(3, gpu.PushConstants);
        // Cleared to transparent black, as the premultiplied alpha target expects.
        context.ClearRenderTargetView(msaaView, new Color4(0f, 0f, 0f, 0f));
        context.ClearDepthStencilView(depthView, DepthStencilClearFlags.Depth, 1f, 0);
        context.OMSetRenderTargets(msaaView, depthView);
        context.RSSetViewport(0f, 0f, width, height, 0f, 1f);
        context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        context.IASetInputLayout(gpu.InputLayout);
        context.VSSetConstantBuffer(0, gpu.FrameConstants);
        context.VSSetConstantBuffer(1, gpu.MaterialConstants);
        context.PSSetConstantBuffer(0, gpu.FrameConstants);
        context.PSSetConstantBuffer(1, gpu.MaterialConstants);
        context.PSSetSampler(0, gpu.Sampler);
        context.VSSetSampler(0, gpu.Sampler);

        // Light and view direction in model space, so they turn with the camera.
        Quaternion toModel = Quaternion.Inverse(
            Quaternion.CreateFromAxisAngle(Vector3.UnitY, appliedTurn * MathF.PI / 180f) * rootYaw);
        Vector3 lightDir = Vector3.Normalize(Vector3.Transform(new Vector3(-0.35f, 0.55f, 1f), toModel));
        Vector3 viewDir = Vector3.Transform(Vector3.UnitZ, toModel);
        var frame = new WorldVrmGpu.FrameData
        {
            ViewProj = viewProjection,
            View = view,
            LightDir = new Vector4(lightDir, 0f),
            LightColor = new Vector4(1f, 1f, 1f, 1f),
            Ambient = new Vector4(0.22f, 0.22f, 0.24f, 1f),
            ViewDir = new Vector4(viewDir, 0f),
            Screen = new Vector4((float)height / width, (float)input.TimeSeconds, 4f, 0f),
        };
        context.UpdateSubresource(ref frame, gpu.FrameConstants);

        // One pixel of layout height as a fraction of the padded frame: layout height 500 with
        // pads of 0.1 each gives 1/600.
        float forcedWidth = 1f / (layoutHeight * (1f + PadTop + PadBottom));
        // The distance at which a 60-degree vertical view would span frameHeight. A frameHeight of
        // 2 gives about 1.732.
        float cameraDistance = frameHeight / (2f * MathF.Tan(0.5235988f));

        // Opaque first, then their outlines, then blended materials with
        // their outlines on top.
        foreach (Draw draw in draws)
        {
            MaterialState state = materials[draw.Material];
            if (state.AlphaMode != VrmAlphaMode.Blend)
                DrawMain(draw, state);
        }
        // The prop's main pass comes after the opaque draws and before any outline.
        DrawProp(false, 0f);
        foreach (Draw draw in draws)
        {
            MaterialState state = materials[draw.Material];
            if (state.AlphaMode != VrmAlphaMode.Blend)
                DrawOutlineIfAny(draw, state, input.ForceOutline, forcedWidth, cameraDistance);
        }
        // The prop outline is PropOutlinePixels layout pixels wide.
        DrawProp(true, forcedWidth * PropOutlinePixels);
        foreach (Draw draw in draws)
        {
            MaterialState state = materials[draw.Material];
            if (state.AlphaMode == VrmAlphaMode.Blend)
            {
                DrawMain(draw, state);
                DrawOutlineIfAny(draw, state, input.ForceOutline, forcedWidth, cameraDistance);
            }
        }

        // Resolves the 4x MSAA colour into the canvas texture. ClearState then unbinds every
        // resource from the context.
        context.ResolveSubresource(surfaceTexture, 0, msaaColor, 0, DxgiFormat.B8G8R8A8_UNorm);
        context.ClearState();
        LastRenderTicks = Stopwatch.GetTimestamp() - start;
    }

    private void DrawMain(Draw draw, MaterialState state)
    {
        ID3D11DeviceContext context = gpu.Context;
        BindMaterial(state, false, false, 0f, 1f);
        context.VSSetShader(gpu.VertexShader);
        context.PSSetShader(gpu.PixelShader);
        context.RSSetState(gpu.Cull[state.Cull]);
        context.OMSetBlendState(state.AlphaMode == VrmAlphaMode.Blend ? gpu.AlphaBlend : gpu.Opaque);
        context.OMSetDepthStencilState(state.DepthWrite ? gpu.DepthWrite : gpu.DepthRead, 0);
        Submit(draw);
    }

    private void DrawOutlineIfAny(Draw draw, MaterialState state, bool forceOutline, float forcedWidth, float cameraDistance)
    {
        // A forced outline needs the request, a model without its own outlines, a material with
        // none, permission on the material, and a lit material.
        bool forced = forceOutline && !hasOwnOutline && state.OutlineMode == VrmOutlineMode.None
            && state.ForcedOutlineAllowed && !state.Unlit;
        if (state.OutlineMode == VrmOutlineMode.None && !forced) return;

        ID3D11DeviceContext context = gpu.Context;
        // Screen-space outlines shrink by the padding so they keep their pixel width in the padded
        // frame.
        float padScale = state.OutlineMode == VrmOutlineMode.Screen ? 1f / (1f + PadTop + PadBottom) : 1f;
        // A scaled max distance of 1 at camera distance 1.732 gives about 0.577. Without one,
        // screen outlines use 2/frameHeight, so 3.24 gives about 0.617. World outlines keep 1.
        // Every case is capped at 1.
        float distanceScale = state.OutlineScaledMaxDistance > 0f
            ? Math.Min(1f, state.OutlineScaledMaxDistance / Math.Max(cameraDistance, 0.001f))
            : state.OutlineMode == VrmOutlineMode.Screen
                ? Math.Min(1f, 2f / Math.Max(frameHeight, 0.001f))
                : 1f;
        BindMaterial(state, true, forced, forcedWidth, distanceScale * padScale);
        context.VSSetShader(gpu.OutlineVertexShader);
        context.PSSetShader(gpu.OutlinePixelShader);
        context.RSSetState(gpu.OutlineCull);
        context.OMSetBlendState(state.AlphaMode == VrmAlphaMode.Blend ? gpu.AlphaBlend : gpu.Opaque);
        context.OMSetDepthStencilState(state.DepthWrite ? gpu.DepthWrite : gpu.DepthRead, 0);
        Submit(draw);
    }

    private void Submit(Draw draw)
    {
        ID3D11DeviceContext context = gpu.Context;
        var data = new WorldVrmGpu.DrawData
        {
            NodeMatrix = draw.Skin >= 0 ? Matrix4x4.Identity : world[draw.Node],
            Flags = new Vector4(draw.Skin >= 0 ? 1f : 0f, 0f, 0f, 0f),
        };
        context.UpdateSubresource(ref data, gpu.DrawConstants);
        context.VSSetShaderResource(9, draw.Skin >= 0 ? jointViews[draw.Skin] : gpu.White);
        // Strides match the stream layouts built in CreateVertexSet, and the indices are 32-bit.
        context.IASetVertexBuffer(0, draw.Set.Stream0, 24, 0);
        context.IASetVertexBuffer(1, draw.Set.Stream1, 32, 0);
        context.IASetVertexBuffer(2, draw.Set.Stream2, (uint)Marshal.SizeOf<PushVertex>(), 0);
        context.IASetIndexBuffer(draw.IndexBuffer, DxgiFormat.R32_UInt, 0);
        context.DrawIndexed(draw.IndexCount, 0, 0);
    }

    public void Dispose()
    {
        // Views are disposed before the buffers and textures they refer to, and the draw and
        // vertex lists are emptied.
        ReleaseSurface();
        DisposeProp();
        foreach (Draw draw in draws)
            draw.IndexBuffer.Dispose();
        draws.Clear();
        foreach (VertexSet set in vertexSets)
        {
            set.Stream0.Dispose();
            set.Stream1.Dispose();
            set.Stream2.Dispose();
        }
        vertexSets.Clear();
        for (int s = 0; s < jointBuffers.Length; s++)
        {
            jointViews[s]?.Dispose();
            jointBuffers[s]?.Dispose();
        }
        for (int t = 0; t < textures.Length; t++)
        {
            textureViews[t]?.Dispose();
            textures[t]?.Dispose();
        }
    }

    private static Vector2 OnScreen(Vector3 position, Matrix4x4 viewProj, out float depth)
    {
        // The perspective divide gives NDC. X maps from [-1, 1] to [0, 1], and Y is flipped so 0
        // is the top. Clip (0.5, 0.5, 0.2, 1) gives (0.75, 0.25) with depth 0.2.
        Vector4 clip = Vector4.Transform(new Vector4(position, 1f), viewProj);
        depth = clip.Z / clip.W;
        return new Vector2((clip.X / clip.W + 1f) / 2f, (1f - clip.Y / clip.W) / 2f);
    }

    /// <summary>
    /// The orthographic frame from the last Frame call, in world units.
    /// </summary>
    private Vector2 FrameSize => new(frameWidth, frameHeight);
}
