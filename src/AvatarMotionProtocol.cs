/*
 * Encodes and decodes the small binary packets that carry avatar motion: per-frame state, hand
 * targets, captured bone rotations and expressions, grabs, look points and movement. Every packet
 * starts with the same six-byte header, written by WriteHeader and checked by TryReadHeader,
 * followed by a little-endian body specific to its type. Each TryDecode method reads the header
 * first and rejects a wrong type or a body below its minimum length. Encoders write into a
 * caller-supplied span, return the number of bytes used, and quantize floats to fixed-point
 * integers that the matching decoder divides back out. Decoders accept bodies shorter than the
 * current layout and give each field past the end a default, so a field's presence depends only on
 * the body length; no state is kept between calls.
 */
using System;
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace PribeZa
{
    public static class AvatarMotionProtocol
    {
        /// <summary>
        /// These are the first two bytes of every packet. TryReadHeader returns false when either
        /// differs, so peers that disagree on either value ignore each other's packets entirely.
        /// </summary>
        public const byte PacketTag = 0x6D;
        public const byte Version = 1;
        public const byte Capability = 0x40;
        public const int HeaderBytes = 6;
        public const byte TypeState = 1;
        public const byte TypeHand = 2;
        public const byte TypeCapture = 3;
        public const byte TypeGrab = 4;
        public const byte TypeLook = 5;
        public const byte TypeMove = 6;
        public const int HandBytes = 9;
        /// <summary>
        /// This is the full state body that EncodeState writes. The shorter State*BodyBytes values
        /// are the body lengths at which TryDecodeState starts reading a later field; for example,
        /// a 39-byte body carries IdlePose at offset 38 but has no wrist bytes, which need 43.
        /// </summary>
        public const int StateBodyBytes = 65;
        public const int StateTurnBodyBytes = 63;
        public const int StateTalkBodyBytes = 60;
        public const int StateIdleMoreBodyBytes = 58;
        public const int StateStyleBodyBytes = 56;
        public const int StateLivelyBodyBytes = 55;
        public const int StateIdleNowBodyBytes = 51;
        public const int StateIdleSetBodyBytes = 45;
        public const int StateWristBodyBytes = 43;
        public const int StateIdleBodyBytes = 39;
        public const int StateGrabBodyBytes = 38;
        public const int StateFaceBodyBytes = 37;
        public const int StateFollowBodyBytes = 36;
        public const int StateLookBodyBytes = 32;
        public const int StateMinBodyBytes = 30;
        /// <summary>
        /// Hand bodies come in three lengths: 22 bytes carry the clock and two 9-byte hands, 26 add
        /// the four wrist bytes, and 28 add the two swing bytes. EncodeHand always writes 28.
        /// </summary>
        public const int HandBodyBytes = 22;
        public const int HandWristBodyBytes = 26;
        public const int HandSwingBodyBytes = 28;
        public const float WristStepDegrees = 2f;
        public const int MaxPacketBytes = 173;
        /// <summary>
        /// Hand targets are stored as int16 multiples of 1/8192, so each axis covers about ±4 units
        /// (32767 / 8192 ≈ 3.9999); a target of 0.5 goes on the wire as 4096.
        /// </summary>
        public const float TargetScale = 8192f;
        public const int GrabFixedBytes = 10;
        public const int GrabOffsetBytes = 6;
        public const int MaxGrabTargetBytes = 128;
        /// <summary>
        /// Grab position and offset use int16 steps of 1/1024, which gives about ±32 units per
        /// axis; 1.5 is sent as 1536.
        /// </summary>
        public const float GrabScale = 1024f;
        public const int LookBodyBytes = 9;
        public const int MoveBodyBytes = 21;
        public const int MoveMinBodyBytes = 17;
        /// <summary>
        /// Foot positions are int32 values in sixteenths of a unit, while velocities and ground
        /// lift are int16 values in quarters, so a velocity above 8191.75 saturates.
        /// </summary>
        public const float MovePositionScale = 16f;
        public const float MoveVelocityScale = 4f;
        /// <summary>
        /// This is the JumpMs value reported when a move body is too short to carry the jump field.
        /// </summary>
        public const ushort MoveNoJump = 65535;
        /// <summary>
        /// This bounds every non-largest component of a unit quaternion. If one of them exceeded
        /// sqrt(1/2), its square would pass 1/2 and it would itself be the largest component.
        /// </summary>
        const float Range = 0.707106781f;

        /// <summary>
        /// Writes the header and a 10-byte fixed part: a flag byte (bit 0 active, bit 1 lockHead),
        /// a u16 node, three int16 position axes and a target length byte. The target bytes and the
        /// 6-byte offset follow. dest must hold the total; a 5-byte target needs 6 + 10 + 5 + 6 =
        /// 27 bytes, which is also the return value. TryDecodeGrab rejects an empty target or one
        /// longer than MaxGrabTargetBytes.
        /// </summary>
        public static int EncodeGrab(Span<byte> dest, ushort sequence, bool active, ushort node,
            Vector3 position, System.ReadOnlySpan<byte> target, Vector3 offset = default, bool lockHead = false)
        {
            WriteHeader(dest, TypeGrab, sequence);
            var body = dest.Slice(HeaderBytes);
            body[0] = (byte)((active ? 1 : 0) | (lockHead ? 2 : 0));
            BinaryPrimitives.WriteUInt16LittleEndian(body.Slice(1, 2), node);
            BinaryPrimitives.WriteInt16LittleEndian(body.Slice(3, 2), QuantizeGrab(position.X));
            BinaryPrimitives.WriteInt16LittleEndian(body.Slice(5, 2), QuantizeGrab(position.Y));
            BinaryPrimitives.WriteInt16LittleEndian(body.Slice(7, 2), QuantizeGrab(position.Z));
            body[9] = (byte)target.Length;
            target.CopyTo(body.Slice(GrabFixedBytes));
            var offsetBody = body.Slice(GrabFixedBytes + target.Length, GrabOffsetBytes);
            BinaryPrimitives.WriteInt16LittleEndian(offsetBody.Slice(0, 2), QuantizeGrab(offset.X));
            BinaryPrimitives.WriteInt16LittleEndian(offsetBody.Slice(2, 2), QuantizeGrab(offset.Y));
            BinaryPrimitives.WriteInt16LittleEndian(offsetBody.Slice(4, 2), QuantizeGrab(offset.Z));
            return HeaderBytes + GrabFixedBytes + target.Length + GrabOffsetBytes;
        }

        /// <summary>
        /// This overload drops the offset output. Packets with or without the trailing offset
        /// decode through it alike.
        /// </summary>
        public static bool TryDecodeGrab(System.ReadOnlySpan<byte> packet, out bool active, out ushort node,
            out Vector3 position, out System.ReadOnlySpan<byte> target)
        {
            Vector3 offset;
            return TryDecodeGrab(packet, out active, out node, out position, out target, out offset);
        }

        /// <summary>
        /// This overload drops the lockHead flag. All three overloads share the parser below.
        /// </summary>
        public static bool TryDecodeGrab(System.ReadOnlySpan<byte> packet, out bool active, out ushort node,
            out Vector3 position, out System.ReadOnlySpan<byte> target, out Vector3 offset)
        {
            bool lockHead;
            return TryDecodeGrab(packet, out active, out node, out position, out target, out offset, out lockHead);
        }

        /// <summary>
        /// Every output is cleared first, so a false return leaves defaults. The header check plus
        /// the fixed-part length check make sure body[9] exists before the length byte is read;
        /// that length must then be 1..128 and fully present. The target output is a slice of
        /// packet rather than a copy, so it is only meaningful while the caller's buffer still
        /// holds this packet.
        /// </summary>
        public static bool TryDecodeGrab(System.ReadOnlySpan<byte> packet, out bool active, out ushort node,
            out Vector3 position, out System.ReadOnlySpan<byte> target, out Vector3 offset, out bool lockHead)
        {
            lockHead = false;
            active = false; node = 0; position = default; target = default; offset = default;
            if (!TryReadHeader(packet, out byte type, out ushort _) || type != TypeGrab || packet.Length < HeaderBytes + GrabFixedBytes) return false;
            var body = packet.Slice(HeaderBytes);
            int length = body[9];
            if (length == 0 || length > MaxGrabTargetBytes || body.Length < GrabFixedBytes + length) return false;
            // Only bits 0 and 1 of the flag byte are read; any other bits are ignored.
            active = (body[0] & 1) != 0;
            lockHead = (body[0] & 2) != 0;
            node = BinaryPrimitives.ReadUInt16LittleEndian(body.Slice(1, 2));
            position = new Vector3(
                BinaryPrimitives.ReadInt16LittleEndian(body.Slice(3, 2)) / GrabScale,
                BinaryPrimitives.ReadInt16LittleEndian(body.Slice(5, 2)) / GrabScale,
                BinaryPrimitives.ReadInt16LittleEndian(body.Slice(7, 2)) / GrabScale);
            target = body.Slice(GrabFixedBytes, length);
            // Older packets ended after the target; their offset stays zero.
            if (body.Length >= GrabFixedBytes + length + GrabOffsetBytes)
            {
                var offsetBody = body.Slice(GrabFixedBytes + length, GrabOffsetBytes);
                offset = new Vector3(
                    BinaryPrimitives.ReadInt16LittleEndian(offsetBody.Slice(0, 2)) / GrabScale,
                    BinaryPrimitives.ReadInt16LittleEndian(offsetBody.Slice(2, 2)) / GrabScale,
                    BinaryPrimitives.ReadInt16LittleEndian(offsetBody.Slice(4, 2)) / GrabScale);
            }
            return true;
        }

        /// <summary>
        /// Scales by 1024, rounds half to even (the MathF.Round default) and clamps to the int16
        /// range. For example, 40 units gives 40960, which clamps to 32767 and decodes as about
        /// 31.999; NaN and infinities become 0.
        /// </summary>
        static short QuantizeGrab(float value)
            => float.IsFinite(value) ? (short)Math.Clamp(MathF.Round(value * GrabScale), short.MinValue, short.MaxValue) : (short)0;

        /// <summary>
        /// Writes the full 65-byte body in the offset order TryDecodeState reads, so it returns 71,
        /// and dest must hold at least that many bytes. Fields are laid out by the decoder's length
        /// thresholds, so a truncated copy of this body still has every earlier field at its usual
        /// offset.
        /// </summary>
        public static int EncodeState(Span<byte> dest, ushort sequence, in AvatarMotionStateWire state)
        {
            WriteHeader(dest, TypeState, sequence);
            var body = dest.Slice(HeaderBytes, StateBodyBytes);
            // The lively, talk and turn blocks are written only when their Known flag is set.
            // Without this clear they would hold leftover bytes from dest, and a stray 0x80 bit
            // would make the decoder treat them as present.
            body.Clear();
            body[0] = state.ClipSource;
            BinaryPrimitives.WriteUInt16LittleEndian(body.Slice(1, 2), state.ClipNumber);
            body[3] = state.ClipSequence;
            BinaryPrimitives.WriteInt32LittleEndian(body.Slice(4, 4), state.ElapsedMs);
            body[8] = (byte)(state.Stopping ? 1 : 0);
            // The value is clamped into the u16 range before the cast, so an oversized value
            // saturates at 65535 instead of wrapping.
            BinaryPrimitives.WriteUInt16LittleEndian(body.Slice(9, 2), (ushort)Math.Clamp(state.StoppedForMs, 0, ushort.MaxValue));
            WriteHand(body.Slice(11, 9), state.Left);
            WriteHand(body.Slice(20, 9), state.Right);
            body[29] = state.CaptureSource;
            body[30] = state.LookYawDegrees;
            body[31] = state.LookPitchDegrees;
            body[32] = state.BodyFollow.AngleResponse;
            body[33] = state.BodyFollow.AngleMax;
            body[34] = state.BodyFollow.MoveResponse;
            body[35] = state.BodyFollow.MoveMax;
            body[36] = state.Face;
            body[37] = (byte)(state.NoGrab ? 1 : 0);
            body[38] = state.IdlePose;
            // The wrist bytes sit at 39..42 even though the hands are at 11..28. ReadWrist puts
            // them back into the hands that were decoded from those earlier offsets.
            WriteWrist(body.Slice(39, 4), state.Left, state.Right);
            BinaryPrimitives.WriteUInt16LittleEndian(body.Slice(43, 2), state.IdleSet);
            body[45] = state.IdleNowPose;
            body[46] = state.IdleNowFidget;
            BinaryPrimitives.WriteUInt16LittleEndian(body.Slice(47, 2), state.IdleNowPoseMs);
            BinaryPrimitives.WriteUInt16LittleEndian(body.Slice(49, 2), state.IdleNowFidgetMs);
            if (state.LivelyKnown)
            {
                int quirk = Math.Min(state.Quirk, AvatarMotionStateWire.MaxQuirk);
                // Bit 7 marks the block present, bits 0-1 hold quirk bits 0-1, bit 2 is GlanceLeft
                // and bit 3 holds quirk bit 2. Quirk 5 with GlanceLeft gives 0x80 | 1 | 4 | 8 =
                // 0x8D, and the decoder's (b & 3) | ((b >> 1) & 4) recovers 5.
                body[51] = (byte)(0x80 | (quirk & 3) | ((quirk & 4) << 1) | (state.GlanceLeft ? 4 : 0));
                // QuirkMs travels in rounded 20 ms steps: 250 ms becomes 260 / 20 = 13 and decodes
                // as 260 ms. The cap of 255 steps allows at most 5100 ms, and 0 is sent when there
                // is no quirk.
                body[52] = state.Quirk == 0 ? (byte)0 : (byte)Math.Clamp((state.QuirkMs + 10) / 20, 0, 255);
                // This signed byte is stored as its two's-complement bits. TryDecodeState reads it
                // back as sbyte and clamps it to ±MaxWeightTarget.
                body[53] = (byte)state.WeightTarget;
                // The byte 255 is reserved for ushort.MaxValue, so real values stop at 254 steps
                // (2540 ms). For example, 123 ms becomes (128) / 10 = 12 and decodes as 120 ms.
                body[54] = state.BlinkMs == ushort.MaxValue ? (byte)255
                    : (byte)Math.Clamp((state.BlinkMs + 5) / 10, 0, 254);
            }
            // Style is capped here and checked again on decode, where an out-of-range byte becomes
            // 0 rather than the cap.
            body[55] = Math.Min(state.Style, AvatarMotionStateWire.MaxStyle);
            BinaryPrimitives.WriteUInt16LittleEndian(body.Slice(56, 2), state.IdleSetMore);
            if (state.TalkKnown)
            {
                // This block uses the same presence bit 7 as the lively block, with 0x40 for
                // posture, 0x20 for mic and bit 0 for left. The beat byte uses the blink encoding:
                // 10 ms steps, with 255 standing for ushort.MaxValue.
                body[58] = (byte)(0x80 | (state.TalkPosture ? 0x40 : 0)
                    | (state.TalkMic ? 0x20 : 0) | (state.TalkLeft ? 1 : 0));
                body[59] = state.TalkBeatMs == ushort.MaxValue ? (byte)255
                    : (byte)Math.Clamp((state.TalkBeatMs + 5) / 10, 0, 254);
            }
            if (state.TurnKnown)
            {
                body[60] = (byte)(0x80 | (state.TurnSlow ? 1 : 0));
                // Turn tenths are clamped to ±MaxTurnTenths here and again in TryDecodeState, so a
                // decoded value stays in range even if the bytes came from elsewhere.
                BinaryPrimitives.WriteInt16LittleEndian(body.Slice(61, 2),
                    (short)Math.Clamp((int)state.TurnTenths, -AvatarMotionStateWire.MaxTurnTenths, AvatarMotionStateWire.MaxTurnTenths));
            }
            // The two swing bytes end the body, and only a full 65-byte body carries them.
            body[63] = (byte)state.Left.WristSwing;
            body[64] = (byte)state.Right.WristSwing;
            return HeaderBytes + StateBodyBytes;
        }

        /// <summary>
        /// Writes a flag byte and the point as two raw float32 values, 15 bytes in all. A
        /// non-finite coordinate turns the target off and zeroes both floats, so this encoder does
        /// not put NaN on the wire.
        /// </summary>
        public static int EncodeLook(Span<byte> dest, ushort sequence,
            bool hasTarget, Vector2 point)
        {
            WriteHeader(dest, TypeLook, sequence);
            var body = dest.Slice(HeaderBytes, LookBodyBytes);
            hasTarget &= float.IsFinite(point.X) && float.IsFinite(point.Y);
            body[0] = hasTarget ? (byte)1 : (byte)0;
            BinaryPrimitives.WriteSingleLittleEndian(body.Slice(1, 4), hasTarget ? point.X : 0f);
            BinaryPrimitives.WriteSingleLittleEndian(body.Slice(5, 4), hasTarget ? point.Y : 0f);
            return HeaderBytes + LookBodyBytes;
        }

        /// <summary>
        /// Finiteness is checked again because the floats are raw bits from the sender. A set flag
        /// with a NaN coordinate yields hasTarget false but still returns true, since the packet
        /// itself has the right shape.
        /// </summary>
        public static bool TryDecodeLook(System.ReadOnlySpan<byte> packet,
            out bool hasTarget, out Vector2 point)
        {
            hasTarget = false;
            point = default;
            if (!TryReadHeader(packet, out byte type, out ushort _) || type !=
                TypeLook || packet.Length < HeaderBytes + LookBodyBytes) return false;
            var body = packet.Slice(HeaderBytes);
            float x = BinaryPrimitives.ReadSingleLittleEndian(body.Slice(1, 4));
            float y = BinaryPrimitives.ReadSingleLittleEndian(body.Slice(5, 4));
            hasTarget = (body[0] & 1) != 0 && float.IsFinite(x) && float.IsFinite(y);
            point = hasTarget ? new Vector2(x, y) : default;
            return true;
        }

        /// <summary>
        /// Always writes 27 bytes. Flags, SenderMs and JumpMs go through unchanged, while the other
        /// values are scaled and rounded; a FootX of 10.03 is sent as 160 and decodes as 10.0.
        /// </summary>
        public static int EncodeMove(Span<byte> dest, ushort sequence,
            in AvatarMotionMoveWire move)
        {
            WriteHeader(dest, TypeMove, sequence);
            var body = dest.Slice(HeaderBytes, MoveBodyBytes);
            body[0] = move.Flags;
            BinaryPrimitives.WriteUInt32LittleEndian(body.Slice(1, 4), move.SenderMs);
            BinaryPrimitives.WriteInt32LittleEndian(body.Slice(5, 4), QuantizeInt32(move.FootX, MovePositionScale));
            BinaryPrimitives.WriteInt32LittleEndian(body.Slice(9, 4), QuantizeInt32(move.FootY, MovePositionScale));
            BinaryPrimitives.WriteInt16LittleEndian(body.Slice(13, 2), QuantizeInt16(move.VelocityX, MoveVelocityScale));
            BinaryPrimitives.WriteInt16LittleEndian(body.Slice(15, 2), QuantizeInt16(move.VelocityY, MoveVelocityScale));
            BinaryPrimitives.WriteUInt16LittleEndian(body.Slice(17, 2), move.JumpMs);
            BinaryPrimitives.WriteInt16LittleEndian(body.Slice(19, 2), QuantizeInt16(move.GroundLift, MoveVelocityScale));
            return HeaderBytes + MoveBodyBytes;
        }

        public static bool TryDecodeMove(System.ReadOnlySpan<byte> packet, out AvatarMotionMoveWire move)
        {
            // Accepts bodies of 17 bytes or more, and bodies shorter than 21 leave JumpMs and
            // GroundLift as MoveNoJump and 0. A foot coordinate with magnitude over 122880 makes
            // the result false, but move is already filled in by then, so callers must check the
            // return value.
            move = default;
            if (!TryReadHeader(packet, out byte type, out ushort _) || type != TypeMove
                || packet.Length < HeaderBytes + MoveMinBodyBytes)
            {
                return false;
            }
            var body = packet.Slice(HeaderBytes);
            move.Flags = body[0];
            move.SenderMs = BinaryPrimitives.ReadUInt32LittleEndian(body.Slice(1, 4));
            move.FootX = BinaryPrimitives.ReadInt32LittleEndian(body.Slice(5, 4)) / (double)MovePositionScale;
            move.FootY = BinaryPrimitives.ReadInt32LittleEndian(body.Slice(9, 4)) / (double)MovePositionScale;
            move.VelocityX = BinaryPrimitives.ReadInt16LittleEndian(body.Slice(13, 2)) / (double)MoveVelocityScale;
            move.VelocityY = BinaryPrimitives.ReadInt16LittleEndian(body.Slice(15, 2)) / (double)MoveVelocityScale;
            // JumpMs is set before the length test so that a short body reports MoveNoJump rather
            // than the default 0.
            move.JumpMs = MoveNoJump;
            // Older move packets ended after velocity.
            if (body.Length >= MoveBodyBytes)
            {
                move.JumpMs = BinaryPrimitives.ReadUInt16LittleEndian(body.Slice(17, 2));
                move.GroundLift = BinaryPrimitives.ReadInt16LittleEndian(body.Slice(19, 2)) / (double)MoveVelocityScale;
            }
            return Math.Abs(move.FootX) <= 122880d
                && Math.Abs(move.FootY) <= 122880d;
        }

        /// <summary>
        /// Math.Round on double rounds half to even, so a value of 0.15625 (2.5 sixteenths) becomes
        /// 2, not 3. The clamp runs in double before the cast, so huge finite inputs saturate at
        /// the int limits; non-finite inputs give 0.
        /// </summary>
        static int QuantizeInt32(double value, float scale)
            => double.IsFinite(value)
                ? (int)Math.Clamp(Math.Round(value * scale), int.MinValue, int.MaxValue)
                : 0;

        /// <summary>
        /// Works like QuantizeInt32 but for int16 fields. A velocity of 9000 × 4 = 36000 clamps to
        /// 32767, which decodes as 8191.75.
        /// </summary>
        static short QuantizeInt16(double value, float scale)
            => double.IsFinite(value)
                ? (short)Math.Clamp(Math.Round(value * scale), short.MinValue, short.MaxValue)
                : (short)0;

        /// <summary>
        /// Always writes the full 28-byte body, so the returned 6 + 4 + 9 + 9 + 4 + 2 equals
        /// HeaderBytes + HandSwingBodyBytes = 34. Wrist and swing bytes follow both hands rather
        /// than sitting inside them, so a 22-byte body is still a complete pair of hands.
        /// </summary>
        public static int EncodeHand(Span<byte> dest, ushort sequence, uint senderMs,
            in AvatarMotionHandWire left, in AvatarMotionHandWire right)
        {
            WriteHeader(dest, TypeHand, sequence);
            var body = dest.Slice(HeaderBytes, HandSwingBodyBytes);
            BinaryPrimitives.WriteUInt32LittleEndian(body.Slice(0, 4), senderMs);
            WriteHand(body.Slice(4, 9), left);
            WriteHand(body.Slice(13, 9), right);
            WriteWrist(body.Slice(22, 4), left, right);
            body[26] = (byte)left.WristSwing;
            body[27] = (byte)right.WristSwing;
            return HeaderBytes + 4 + HandBytes + HandBytes + 4 + 2;
        }

        // Body: u32 sender clock, u32 bone mask, one packed rotation per set
        // bone bit, ten finger-curl bytes, u16 expression mask with one byte
        // per set bit, then the eye flag, eye yaw and eye pitch.
        public static int EncodeCapture(Span<byte> dest, ushort sequence, AvatarMotionCaptureWire capture)
        {
            // The packet length varies. With three bone bits and two expression bits set it is 6 +
            // 4 + 4 + 12 + 10 + 2 + 2 + 3 = 43 bytes, and the most it can be is 98. Only bits 0-13
            // of the bone mask and 0-12 of the expression mask are kept, and the trimmed masks are
            // what get stored, so the decoder reads exactly the entries written. Rotations and
            // Expressions are indexed by bit number, not by packed position.
            WriteHeader(dest, TypeCapture, sequence);
            int offset = HeaderBytes;
            BinaryPrimitives.WriteUInt32LittleEndian(dest.Slice(offset, 4), capture.SenderMs);
            offset += 4;
            uint mask = capture.BoneMask & 0x3FFFu;
            BinaryPrimitives.WriteUInt32LittleEndian(dest.Slice(offset, 4), mask);
            offset += 4;
            for (int i = 0; i < 14; i++)
            {
                if ((mask & (1u << i)) == 0) continue;
                BinaryPrimitives.WriteUInt32LittleEndian(dest.Slice(offset, 4), PackRotation(capture.Rotations[i]));
                offset += 4;
            }
            // FingerCurl must be at most ten bytes long, because CopyTo throws when its
            // destination is shorter than its source.
            capture.FingerCurl.AsSpan().CopyTo(dest.Slice(offset, 10));
            offset += 10;
            ushort bitmap = (ushort)(capture.ExpressionMask & 0x1FFF);
            BinaryPrimitives.WriteUInt16LittleEndian(dest.Slice(offset, 2), bitmap); offset += 2;
            for (int i = 0; i < 13; i++)
            {
                if ((bitmap & (1 << i)) == 0) continue;
                dest[offset++] = capture.Expressions[i];
            }
            dest[offset++] = capture.HasEyes ? (byte)1 : (byte)0;
            // Eye angles are signed bytes sent as raw bits; TryDecodeCapture casts them back to
            // sbyte.
            dest[offset++] = (byte)capture.EyeYaw;
            dest[offset++] = (byte)capture.EyePitch;
            return offset;
        }

        /// <summary>False for a packet that is too short or carries another tag or version.</summary>
        public static bool TryReadHeader(System.ReadOnlySpan<byte> packet, out byte type, out ushort sequence)
        {
            // Byte 5 is not checked here. The sequence is returned unchanged; comparing two
            // sequences across wraparound is done with IsNewer.
            type = 0; sequence = 0;
            if (packet.Length < HeaderBytes || packet[0] != PacketTag ||
                packet[1] != Version) return false;
            type = packet[2];
            sequence = BinaryPrimitives.ReadUInt16LittleEndian(packet.Slice(3, 2));
            return true;
        }

        /// <summary>
        /// Needs a body of at least 30 bytes, which holds clip, timing, both hands and
        /// CaptureSource. Each later field is read only when the body reaches its threshold, and
        /// otherwise takes a default: 0 for most fields, AvatarBodyFollow.Default, ushort.MaxValue
        /// for BlinkMs and TalkBeatMs, or the default look cone. The result is false when either
        /// hand's Mode exceeds 2, but state has already been filled in.
        /// </summary>
        public static bool TryDecodeState(System.ReadOnlySpan<byte> packet, out AvatarMotionStateWire state)
        {
            state = default;
            if (!TryReadHeader(packet, out byte type, out ushort _) || type !=
                TypeState || packet.Length < HeaderBytes + StateMinBodyBytes) return false;
            var body = packet.Slice(HeaderBytes);
            state.ClipSource = body[0];
            state.ClipNumber = BinaryPrimitives.ReadUInt16LittleEndian(body.Slice(1, 2));
            state.ClipSequence = body[3];
            state.ElapsedMs = BinaryPrimitives.ReadInt32LittleEndian(body.Slice(4, 4));
            state.Stopping = (body[8] & 1) != 0;
            state.StoppedForMs = BinaryPrimitives.ReadUInt16LittleEndian(body.Slice(9, 2));
            state.Left = ReadHand(body.Slice(11, 9));
            state.Right = ReadHand(body.Slice(20, 9));
            state.CaptureSource = body[29];
            state.BodyFollow = body.Length >= StateFollowBodyBytes
                ? AvatarBodyFollow.Clamped(body[32], body[33],
                    body[34], body[35])
                : AvatarBodyFollow.Default;
            // An out-of-range Face byte becomes 0 rather than MaxFace, unlike the look angles
            // below, which are capped.
            state.Face = body.Length >= StateFaceBodyBytes && body[36] <= AvatarMotionStateWire.MaxFace
                ? body[36] : (byte)0;
            state.NoGrab = body.Length >= StateGrabBodyBytes && (body[37] & 1) != 0;
            state.IdlePose = body.Length >= StateIdleBodyBytes
                && body[38] <= AvatarMotionStateWire.MaxIdlePose ? body[38] : (byte)0;
            // A body shorter than 43 bytes leaves WristTwist and WristBend at 0, since ReadHand
            // builds the hands without them.
            if (body.Length >= StateWristBodyBytes)
                ReadWrist(body.Slice(39, 4), ref state.Left, ref state.Right);
            state.IdleSet = body.Length >= StateIdleSetBodyBytes
                ? BinaryPrimitives.ReadUInt16LittleEndian(body.Slice(43, 2))
                : (ushort)0;
            // ushort.MaxValue is the "no value" marker that matches the encoder's 255 byte. It is
            // set before the block so that short bodies and bodies without the lively block also
            // report it.
            state.BlinkMs = ushort.MaxValue;
            if (body.Length >= StateLivelyBodyBytes && (body[51] & 0x80) != 0)
            {
                state.LivelyKnown = true;
                // Reverses the encoder's split, taking quirk bits 0-1 from bits 0-1 and quirk bit
                // 2 from bit 3. Byte 0x8D gives 1 | 4 = 5, with GlanceLeft true.
                int quirk = (body[51] & 3) | ((body[51] >> 1) & 4);
                state.Quirk = (byte)quirk;
                state.GlanceLeft = (body[51] & 4) != 0;
                // QuirkMs decodes in 20 ms steps, so it is a multiple of 20 up to 5100. A zero
                // quirk forces 0 whatever the byte holds.
                state.QuirkMs = (ushort)(quirk == 0 ? 0 : body[52] * 20);
                // The byte is read as signed first, so 0xF6 becomes -10 before clamping.
                state.WeightTarget = (sbyte)Math.Clamp((int)(sbyte)body[53], -AvatarMotionStateWire.MaxWeightTarget, AvatarMotionStateWire.MaxWeightTarget);
                state.BlinkMs = body[54] == 255 ? ushort.MaxValue : (ushort)(body[54] * 10);
            }
            state.Style = body.Length >= StateStyleBodyBytes && body[55] <= AvatarMotionStateWire.MaxStyle
                ? body[55] : (byte)0;
            state.IdleSetMore = body.Length >= StateIdleMoreBodyBytes
                ? BinaryPrimitives.ReadUInt16LittleEndian(body.Slice(56, 2))
                : (ushort)0;
            state.TalkBeatMs = ushort.MaxValue;
            if (body.Length >= StateTalkBodyBytes && (body[58] & 0x80) != 0)
            {
                state.TalkKnown = true;
                state.TalkPosture = (body[58] & 0x40) != 0;
                state.TalkLeft = (body[58] & 1) != 0;
                state.TalkMic = (body[58] & 0x20) != 0;
                state.TalkBeatMs = body[59] == 255 ? ushort.MaxValue
                    : (ushort)(body[59] * 10);
            }
            if (body.Length >= StateTurnBodyBytes && (body[60] & 0x80) != 0)
            {
                state.TurnKnown = true;
                state.TurnSlow = (body[60] & 1) != 0;
                state.TurnTenths = (short)Math.Clamp((int)BinaryPrimitives
                    .ReadInt16LittleEndian(body.Slice(61, 2)), -AvatarMotionStateWire.MaxTurnTenths, AvatarMotionStateWire.MaxTurnTenths);
            }
            // The swing bytes exist only in a full 65-byte body. They replace the 0 WristSwing
            // that ReadHand produced.
            if (body.Length >= StateBodyBytes)
            {
                state.Left.WristSwing = (sbyte)body[63];
                state.Right.WristSwing = (sbyte)body[64];
            }
            // These bytes sit at 45..50, between IdleSet and the lively block, but are read here.
            // Each block touches only its own fields, so the order of the blocks does not change
            // the result.
            if (body.Length >= StateIdleNowBodyBytes)
            {
                state.IdleNowPose = body[45] <= AvatarMotionStateWire.MaxIdleNowPose
                    ? body[45] : (byte)0;
                state.IdleNowFidget = body[46] <= AvatarMotionStateWire.MaxIdleNowFidget
                    ? body[46] : (byte)0;
                state.IdleNowPoseMs = BinaryPrimitives.ReadUInt16LittleEndian(body.Slice(47, 2));
                state.IdleNowFidgetMs = BinaryPrimitives.ReadUInt16LittleEndian(body.Slice(49, 2));
            }
            // Shorter packets omit these bytes and get the default cone.
            bool hasOffsets = body.Length >= StateLookBodyBytes;
            // Angles above the maximum are capped, not zeroed. A 31-byte body has byte 30 but
            // still takes both defaults, because the test uses the 32-byte threshold.
            state.LookYawDegrees = hasOffsets ? Math.Min(body[30], AvatarMotionStateWire.MaxLookYawDegrees) : AvatarMotionStateWire.DefaultLookYawDegrees;
            state.LookPitchDegrees = hasOffsets ? Math.Min(body[31], AvatarMotionStateWire.MaxLookPitchDegrees) : AvatarMotionStateWire.DefaultLookPitchDegrees;
            // A Mode above 2 in either hand makes the packet invalid; TryDecodeHand applies the
            // same rule.
            return state.Left.Mode <= 2 && state.Right.Mode <= 2;
        }

        /// <summary>
        /// Accepts any body of 22 bytes or more. Wrist bytes are read from 26 bytes up and swing
        /// bytes from 28; below those lengths the fields stay 0.
        /// </summary>
        public static bool TryDecodeHand(System.ReadOnlySpan<byte> packet, out uint senderMs,
            out AvatarMotionHandWire left, out AvatarMotionHandWire right)
        {
            senderMs = 0; left = right = default;
            if (!TryReadHeader(packet, out byte type, out ushort _) || type !=
                TypeHand || packet.Length < HeaderBytes + HandBodyBytes) return false;
            var body = packet.Slice(HeaderBytes);
            senderMs = BinaryPrimitives.ReadUInt32LittleEndian(body.Slice(0, 4));
            left = ReadHand(body.Slice(4, 9));
            right = ReadHand(body.Slice(13, 9));
            if (body.Length >= HandWristBodyBytes) ReadWrist(body.Slice(22, 4), ref left, ref right);
            if (body.Length >= HandSwingBodyBytes) { left.WristSwing = (sbyte)body[26]; right.WristSwing = (sbyte)body[27]; }
            return left.Mode <= 2 && right.Mode <= 2;
        }

        /// <summary>
        /// Fills the supplied capture in place, so its Rotations, FingerCurl and Expressions must
        /// already be allocated, large enough for every bit that may be set and for ten finger
        /// bytes. Each read is bounds-checked just before it happens, so a truncated packet returns
        /// false partway, with earlier fields already overwritten. Entries whose bit is clear keep
        /// their previous contents, and only the masks say which entries are current.
        /// </summary>
        public static bool TryDecodeCapture(System.ReadOnlySpan<byte> packet, AvatarMotionCaptureWire capture)
        {
            if (!TryReadHeader(packet, out byte type, out ushort _) || type != TypeCapture) return false;
            int offset = HeaderBytes;
            if (packet.Length < offset + 8) return false;
            capture.SenderMs = BinaryPrimitives.ReadUInt32LittleEndian(packet.Slice(offset, 4)); offset += 4;
            // High bits are masked off before the loop, so the decoder never reads more rotations
            // than EncodeCapture can write.
            uint mask = BinaryPrimitives.ReadUInt32LittleEndian(packet.Slice(offset, 4)) & 0x3FFFu; offset += 4;
            capture.BoneMask = mask;
            for (int i = 0; i < 14; i++)
            {
                if ((mask & (1u << i)) == 0) continue;
                if (packet.Length < offset + 4) return false;
                capture.Rotations[i] = UnpackRotation(BinaryPrimitives.ReadUInt32LittleEndian(packet.Slice(offset, 4)));
                offset += 4;
            }
            if (packet.Length < offset + 10 + 2) return false;
            packet.Slice(offset, 10).CopyTo(capture.FingerCurl); offset += 10;
            ushort bitmap = (ushort)(BinaryPrimitives.ReadUInt16LittleEndian(packet.Slice(offset, 2))
                & 0x1FFF); offset += 2;
            capture.ExpressionMask = bitmap;
            for (int i = 0; i < 13; i++)
            {
                if ((bitmap & (1 << i)) == 0) continue;
                if (packet.Length < offset + 1) return false;
                capture.Expressions[i] = packet[offset++];
            }
            if (packet.Length < offset + 3) return false;
            capture.HasEyes = (packet[offset++] & 1) != 0;
            capture.EyeYaw = (sbyte)packet[offset++];
            capture.EyePitch = (sbyte)packet[offset++];
            return true;
        }

        // Smallest-three rotation pack: drop the largest component, transmit
        // the other three as 10-bit signed fractions of sqrt(1/2). The pack
        // normalises sign first (q and -q are the same rotation), so a
        // captured negative-W quaternion moves correctly.
        public static unsafe uint PackRotation(Quaternion q)
        {
            // The wire contract asks for identity only for a malformed (zero or
            // non-finite) quaternion; normalising it would be undefined.
            if (!float.IsFinite(q.X) || !float.IsFinite(q.Y) || !float.IsFinite(q.Z)
                || !float.IsFinite(q.W) || q.LengthSquared() < 1e-8f)
            {
                q = Quaternion.Identity;
            }
            // After normalising, the components lie in [-1, 1] and the three smaller ones are at
            // most Range in magnitude, so the clamp below only absorbs float error.
            q = Quaternion.Normalize(q);
            Span<float> components = stackalloc float[4];
            components[0] = q.X; components[1] = q.Y; components[2] = q.Z; components[3] = q.W;
            int largest = 0;
            // The strict > keeps the lowest index on a tie, so X and W both at 0.7071 picks X.
            // UnpackRotation only needs the index that was written, so either choice round-trips.
            for (int i = 1; i < 4; i++)
                if (MathF.Abs(components[i]) > MathF.Abs(components[largest])) largest = i;
            // Multiplying every sent component by sign makes the dropped component positive.
            // UnpackRotation relies on this when it takes the positive square root.
            float sign = components[largest] < 0 ? -1 : 1;
            // The top two bits hold the dropped index. The remaining three components fill bits
            // 29-20, 19-10 and 9-0 in X, Y, Z, W order, skipping the dropped one.
            uint packed = (uint)(largest << 30);
            int shift = 20;
            for (int i = 0; i < 4; i++)
            {
                if (i == largest) continue;
                float v = Math.Clamp(components[i] * sign / Range, -1f, 1f);
                // Maps [-1, 1] to 0..1023 with half-to-even rounding. For identity, W is dropped
                // and X, Y, Z are 0; 0.5 × 1023 = 511.5 rounds to 512, so the result is 0xC0000000
                // | 512 << 20 | 512 << 10 | 512.
                uint field = (uint)MathF.Round((v * 0.5f + 0.5f) * 1023f);
                packed |= (field & 0x3FFu) << shift;
                shift -= 10;
            }
            return packed;
        }

        /// <summary>
        /// The 2-bit index names the dropped component, and each 10-bit field maps back from
        /// 0..1023 to ±Range in steps of about 0.0014. The dropped component is rebuilt as the
        /// positive root of 1 minus the others' squares. With identity's 512 fields each small
        /// component decodes to about 0.0007, so W comes back just under 1.
        /// </summary>
        public static Quaternion UnpackRotation(uint packed)
        {
            int largest = (int)(packed >> 30);
            Span<float> c = stackalloc float[4];
            int shift = 20;
            float sumSquares = 0;
            for (int i = 0; i < 4; i++)
            {
                if (i == largest) continue;
                float v = ((packed >> shift) & 0x3FFu) / 1023f * 2 - 1;
                c[i] = v * Range;
                sumSquares += c[i] * c[i];
                shift -= 10;
            }
            // Max(0, …) stops a sum of squares above 1, from quantization or a malformed value,
            // from producing NaN. Normalize then absorbs the remaining error.
            c[largest] = MathF.Sqrt(MathF.Max(0, 1 - sumSquares));
            return Quaternion.Normalize(new Quaternion(c[0], c[1], c[2], c[3]));
        }

        static void WriteHeader(Span<byte> dest, byte type, ushort sequence)
        {
            // Writes all six header bytes, including the zero byte 5, so encoders need not clear
            // dest first. IsNewer compares sequences by their signed 16-bit difference: with a = 2
            // and b = 65530, a − b cast to short is 8, so 2 counts as newer. A difference of
            // exactly 32768 counts as newer in neither direction.
            dest[0] = PacketTag; dest[1] = Version; dest[2] = type;
            BinaryPrimitives.WriteUInt16LittleEndian(dest.Slice(3, 2), sequence);
            dest[5] = 0;
        }

        /// <summary>
        /// The nine bytes are mode, three int16 target axes, shape, and a flag byte with bit 0
        /// PalmToCamera, bit 1 PalmAuto and bit 2 PalmFlipped. State and hand packets share this
        /// layout, and ReadHand reverses it.
        /// </summary>
        static void WriteHand(Span<byte> b, in AvatarMotionHandWire hand)
        {
            b[0] = hand.Mode;
            // Quantize scales by 8192 and saturates, so a target axis of 5 units is sent as 32767
            // and comes back as about 3.9999.
            BinaryPrimitives.WriteInt16LittleEndian(b.Slice(1, 2), Quantize(hand.Target.X));
            BinaryPrimitives.WriteInt16LittleEndian(b.Slice(3, 2), Quantize(hand.Target.Y));
            BinaryPrimitives.WriteInt16LittleEndian(b.Slice(5, 2), Quantize(hand.Target.Z));
            b[7] = hand.Shape;
            b[8] = (byte)((hand.PalmToCamera ? 1 : 0) | (hand.PalmAuto ? 2 : 0) | (hand.PalmFlipped ? 4 : 0));
        }

        static AvatarMotionHandWire ReadHand(System.ReadOnlySpan<byte> b)
            => new AvatarMotionHandWire
            {
                Mode = b[0],
                Target = new Vector3(
                    BinaryPrimitives.ReadInt16LittleEndian(b.Slice(1, 2)) / TargetScale,
                    BinaryPrimitives.ReadInt16LittleEndian(b.Slice(3, 2)) / TargetScale,
                    BinaryPrimitives.ReadInt16LittleEndian(b.Slice(5, 2)) / TargetScale),
                Shape = b[7], PalmToCamera = (b[8] & 1) != 0, PalmAuto = (b[8] & 2) != 0,
                PalmFlipped = (b[8] & 4) != 0
            };

        /// <summary>
        /// Twist and bend are signed bytes in WristStepDegrees units, stored as raw bits. ReadWrist
        /// casts them back, so -3 travels as 0xFD and returns as -3.
        /// </summary>
        static void WriteWrist(Span<byte> b, in AvatarMotionHandWire left, in AvatarMotionHandWire right)
        {
            b[0] = (byte)left.WristTwist; b[1] = (byte)left.WristBend;
            b[2] = (byte)right.WristTwist; b[3] = (byte)right.WristBend;
        }

        static void ReadWrist(System.ReadOnlySpan<byte> b, ref AvatarMotionHandWire left, ref AvatarMotionHandWire right)
        {
            left.WristTwist = (sbyte)b[0]; left.WristBend = (sbyte)b[1];
            right.WristTwist = (sbyte)b[2]; right.WristBend = (sbyte)b[3];
        }

        /// <summary>
        /// Divides by the 2° step, rounds half to even and clamps to ±127 steps (±254°). For
        /// example, 45° is 22.5 steps, rounds to 22 and reads back as 44°, while 300° clamps to
        /// 127; non-finite input gives 0.
        /// </summary>
        public static sbyte QuantizeWrist(float degrees)
            => float.IsFinite(degrees) ? (sbyte)Math.Clamp(MathF.Round(degrees / WristStepDegrees), -127, 127) : (sbyte)0;

        // Non-finite input quantizes to zero.
        static short Quantize(float value)
            => float.IsFinite(value) ? (short)Math.Clamp(MathF.Round(value * TargetScale), short.MinValue, short.MaxValue) : (short)0;

        // Half of the 16-bit space, so two successive numbers from opposite
        // ends of the cycle never mistake each other for older.
        public static bool IsNewer(ushort a, ushort b) => (short)(unchecked(a - b)) > 0;
    }
}
