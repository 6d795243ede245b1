/*
 * Supplies MessagePack formatters for the application's message, audio and scene-settings types,
 * and a resolver that hands them out. A caller asks GeneratedMessagePackResolver.Instance for a
 * formatter of T. The per-T cache asks the helper, which maps the Type through a fixed table to an
 * integer key and builds the matching formatter, or returns null for any type it does not know.
 * Every object formatter writes its value as a MessagePack array whose slot order is the wire
 * layout, and reads it back slot by slot: it skips slots it has no case for and leaves missing
 * trailing slots as the constructor set them. Nested objects, lists, arrays, strings and nullables
 * are fetched through options.Resolver, so that resolver has to reach this one for the table's
 * types and another one for the standard types. Enum types travel as a single byte.
 */
namespace MessagePack {
  using System;
  using MessagePack;
  
  #pragma warning disable 618
  #pragma warning disable 612
  #pragma warning disable 414
  #pragma warning disable 168
  
  /// <summary>
  /// Resolver for the generated PribeZa formatters. It answers only for the types listed in the
  /// lookup table below and returns null for every other type, so that a composite resolver can
  /// fall through to the standard ones.
  /// </summary>
  internal class GeneratedMessagePackResolver : global::MessagePack.IFormatterResolver
  {
      /// <summary>
      /// The one shared resolver object. Lookups go through static per-type caches rather than
      /// instance fields, so this object carries no state of its own, and the cost of building a
      /// formatter is paid once per process, not once per instance.
      /// </summary>
      public readonly static global::MessagePack.IFormatterResolver Instance = new GeneratedMessagePackResolver();
  
      /// <summary>
      /// Private, so Instance is the only way to obtain this resolver and every caller shares the
      /// same caches.
      /// </summary>
      GeneratedMessagePackResolver()
      {
      }
  
      /// <summary>
      /// Returns the cached formatter for T, or null when T is not in the helper's table. That null
      /// is what lets a composite resolver fall through to the next resolver in its chain. After
      /// the first call for a given T, the cost is one static field read.
      /// </summary>
      public global::MessagePack.Formatters.IMessagePackFormatter<T> GetFormatter<T>()
      {
          // Reading the field triggers FormatterCache<T>'s static constructor on first use for
          // this T, so the table lookup runs before the value is returned.
          return FormatterCache<T>.Formatter;
      }
  
      /// <summary>
      /// Holds one formatter per closed type T. The runtime runs the static constructor once for
      /// each T, before Formatter is first read, so the lookup and the construction happen once.
      /// Every later GetFormatter&lt;T&gt; call then returns that same instance.
      /// </summary>
      static class FormatterCache<T>
      {
          /// <summary>
          /// Left null when the helper has no entry for T, because the static constructor only
          /// assigns it when a formatter comes back.
          /// </summary>
          internal static readonly global::MessagePack.Formatters.IMessagePackFormatter<T> Formatter;
  
          /// <summary>
          /// Runs once per T. An exception thrown here is not retried: the runtime reports a
          /// TypeInitializationException on this and every later access to FormatterCache&lt;T&gt;.
          /// </summary>
          static FormatterCache()
          {
              // Passes the runtime Type to the non-generic helper, which returns an untyped
              // object. For example, typeof(T) == typeof(PeerMeshEntry) hits table key 14 and
              // yields a new PeerMeshEntryFormatter.
              var f = GeneratedMessagePackResolverGetFormatterHelper.GetFormatter(typeof(T));
              // A null result means the type is not in the table, and the field keeps its default
              // of null.
              if (f != null)
              {
                  // The cast only succeeds while the table entry and the switch arm for T name the
                  // same type. If they disagree, the cast throws inside the static constructor and
                  // makes the formatter unavailable for that T for the rest of the process.
                  Formatter = (global::MessagePack.Formatters.IMessagePackFormatter<T>)f;
              }
          }
      }
  }
  
  /// <summary>
  /// Turns a Type into a newly built formatter in two steps: a dictionary maps the Type to a small
  /// integer key, then a switch on that key constructs the formatter. The table and the switch must
  /// be edited together. A type that is in the table but has no matching case falls to the default
  /// arm and gets null, exactly like an unknown type.
  /// </summary>
  internal static class GeneratedMessagePackResolverGetFormatterHelper
  {
      /// <summary>
      /// Type-to-key table. The static constructor fills it and nothing modifies it afterwards;
      /// GetFormatter only reads it.
      /// </summary>
      static readonly global::System.Collections.Generic.Dictionary<Type, int> lookup;
  
      /// <summary>
      /// Runs once, before the first GetFormatter call, so the table is complete by the time any
      /// lookup happens.
      /// </summary>
      static GeneratedMessagePackResolverGetFormatterHelper()
      {
          // The capacity of 27 matches the 27 entries, keys 0 through 26. The array and list types
          // have entries separate from their element types because the resolver is asked for the
          // exact Type, and List<PeerMeshEntry> is a different Type from PeerMeshEntry.
          lookup = new global::System.Collections.Generic.Dictionary<Type, int>(27)
          {
              {typeof(global::PribeZa.WorldSyncOperation[]), 0 },
              {typeof(global::System.Collections.Generic.List<global::PribeZa.PeerMeshEntry>), 1 },
              {typeof(global::System.Collections.Generic.List<global::PribeZa.WorldScenePostProcessSet>), 2 },
              {typeof(global::PribeZa.WorldItemKind), 3 },
              {typeof(global::PribeZa.WorldMicLevelMeterPosition), 4 },
              {typeof(global::PribeZa.WorldSyncMessageType), 5 },
              {typeof(global::PribeZa.WorldSyncOperationKind), 6 },
              {typeof(global::PribeZa.WorldVisualTransition), 7 },
              {typeof(global::PribeZa.AudioPacket), 8 },
              {typeof(global::PribeZa.BgmFollowReplyMessage), 9 },
              {typeof(global::PribeZa.BgmFollowRequestMessage), 10 },
              {typeof(global::PribeZa.BgmStateMessage), 11 },
              {typeof(global::PribeZa.LyricsSyncContext), 12 },
              {typeof(global::PribeZa.PeerAudioStatus), 13 },
              {typeof(global::PribeZa.PeerMeshEntry), 14 },
              {typeof(global::PribeZa.PeerMeshReport), 15 },
              {typeof(global::PribeZa.WorldSceneBlurSettings), 16 },
              {typeof(global::PribeZa.WorldSceneColorGradeSettings), 17 },
              {typeof(global::PribeZa.WorldSceneGlowSettings), 18 },
              {typeof(global::PribeZa.WorldScenePostProcessLibrary), 19 },
              {typeof(global::PribeZa.WorldScenePostProcessSet), 20 },
              {typeof(global::PribeZa.WorldScenePostProcessSettings), 21 },
              {typeof(global::PribeZa.WorldSceneSwitchPlan), 22 },
              {typeof(global::PribeZa.WorldSceneVignetteSettings), 23 },
              {typeof(global::PribeZa.WorldSyncMessage), 24 },
              {typeof(global::PribeZa.WorldSyncOperation), 25 },
              {typeof(global::PribeZa.WorldSyncSnapshot), 26 },
          };
      }
  
      /// <summary>
      /// Returns a new formatter object for a known type, or null otherwise. Each call builds a
      /// fresh instance; the per-T cache in the resolver is what keeps this from running more than
      /// once per type.
      /// </summary>
      internal static object GetFormatter(Type t)
      {
          int key;
          // Any Type not in the table returns null here, so another resolver can serve it. That
          // includes string, the nullable numeric types, long[] and string[].
          if (!lookup.TryGetValue(t, out key)) return null;
  
          // Keys are dense, from 0 to 26, and the case numbers repeat the table's values one for
          // one.
          switch (key)
          {
              // Keys 0 to 2 use the library's collection formatters. These format each element by
              // asking the options' resolver for the element type, which for these element types
              // leads back to this resolver's object formatters (keys 25, 14 and 20).
              case 0: return new global::MessagePack.Formatters.ArrayFormatter<global::PribeZa.WorldSyncOperation>();
              case 1: return new global::MessagePack.Formatters.ListFormatter<global::PribeZa.PeerMeshEntry>();
              case 2: return new global::MessagePack.Formatters.ListFormatter<global::PribeZa.WorldScenePostProcessSet>();
              // Keys 3 to 7 are the enum formatters, each writing one byte. Keys 8 to 26 are the
              // object formatters defined below, one per message or settings type.
              case 3: return new MessagePack.PribeZa.WorldItemKindFormatter();
              case 4: return new MessagePack.PribeZa.WorldMicLevelMeterPositionFormatter();
              case 5: return new MessagePack.PribeZa.WorldSyncMessageTypeFormatter();
              case 6: return new MessagePack.PribeZa.WorldSyncOperationKindFormatter();
              case 7: return new MessagePack.PribeZa.WorldVisualTransitionFormatter();
              case 8: return new MessagePack.PribeZa.AudioPacketFormatter();
              case 9: return new MessagePack.PribeZa.BgmFollowReplyMessageFormatter();
              case 10: return new MessagePack.PribeZa.BgmFollowRequestMessageFormatter();
              case 11: return new MessagePack.PribeZa.BgmStateMessageFormatter();
              case 12: return new MessagePack.PribeZa.LyricsSyncContextFormatter();
              case 13: return new MessagePack.PribeZa.PeerAudioStatusFormatter();
              case 14: return new MessagePack.PribeZa.PeerMeshEntryFormatter();
              case 15: return new MessagePack.PribeZa.PeerMeshReportFormatter();
              case 16: return new MessagePack.PribeZa.WorldSceneBlurSettingsFormatter();
              case 17: return new MessagePack.PribeZa.WorldSceneColorGradeSettingsFormatter();
              case 18: return new MessagePack.PribeZa.WorldSceneGlowSettingsFormatter();
              case 19: return new MessagePack.PribeZa.WorldScenePostProcessLibraryFormatter();
              case 20: return new MessagePack.PribeZa.WorldScenePostProcessSetFormatter();
              case 21: return new MessagePack.PribeZa.WorldScenePostProcessSettingsFormatter();
              case 22: return new MessagePack.PribeZa.WorldSceneSwitchPlanFormatter();
              case 23: return new MessagePack.PribeZa.WorldSceneVignetteSettingsFormatter();
              case 24: return new MessagePack.PribeZa.WorldSyncMessageFormatter();
              case 25: return new MessagePack.PribeZa.WorldSyncOperationFormatter();
              case 26: return new MessagePack.PribeZa.WorldSyncSnapshotFormatter();
              // Not reached for any key the table holds; it only matters if a key is added to the
              // table without a case here.
              default: return null;
          }
      }
  }
  
  #pragma warning restore 168
  #pragma warning restore 414
  #pragma warning restore 618
  #pragma warning restore 612
}

#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 168

namespace MessagePack.PribeZa
{
    using System;
    using System.Buffers;
    using MessagePack;

    /// <summary>
    /// Writes AudioPacket as a 19-slot array and reads it back through its nine-argument
    /// constructor plus settable properties. Slots 0 to 8 feed the constructor. Slots 9 to 18 are
    /// applied afterwards, but only when the incoming array is long enough to have reached them, so
    /// a shorter array leaves those properties exactly as the constructor produced them.
    /// </summary>
    internal sealed class AudioPacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::PribeZa.AudioPacket>
    {

        /// <summary>
        /// Slot order in this method is the layout Deserialize decodes by position. Reordering or
        /// inserting a value anywhere but the end shifts every later slot for every reader.
        /// </summary>
        public void Serialize(ref MessagePackWriter writer, global::PribeZa.AudioPacket value, global::MessagePack.MessagePackSerializerOptions options)
        {
            // A null packet becomes a single nil token instead of an array, and Deserialize turns
            // that back into null through TryReadNil.
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

        // The resolver is only needed for slot 14 (PeerAudioStatus) and for slots 16 and 18 (long
        // arrays). Every other slot is a primitive or a byte array that the writer handles
        // directly.
        var formatterResolver = options.Resolver;
        // The header count has to equal the number of values written below. Readers use it both to
        // drive the slot loop and to decide how many of the optional properties to apply.
        writer.WriteArrayHeader(19);
        writer.Write(value.Type);
        // Byte-array slots such as Data are written in MessagePack binary form. A null array is
        // written as nil, which ReadBytes on the reading side returns as null.
        writer.Write(value.Data);
        writer.Write(value.Channels);
        writer.Write(value.Counter);
        writer.Write(value.Timestamp);
        writer.Write(value.DwellUs);
        writer.Write(value.RxPacketsTotal);
        writer.Write(value.UnderrunTotal);
        writer.Write(value.SeqSkipTotal);
        writer.Write(value.PrevData);
        writer.Write(value.MeshData);
        writer.Write(value.BlockSamples);
        writer.Write(value.ControlData);
        writer.Write(value.Capabilities);
        // The nested status goes through the resolver, which for PeerAudioStatus returns
        // PeerAudioStatusFormatter from this resolver's table (key 13). A null status is written
        // as nil and still occupies exactly one slot.
        formatterResolver.GetFormatterWithVerify<global::PribeZa.PeerAudioStatus>().Serialize(ref writer, value.AudioStatus, options);
        writer.Write(value.BgmStamp);
        // long[] is not in this resolver's table, so options.Resolver has to supply it from
        // another resolver. GetFormatterWithVerify throws when no resolver in the chain has a
        // formatter for the type.
        formatterResolver.GetFormatterWithVerify<long[]>().Serialize(ref writer, value.QualityTotals, options);
        writer.Write(value.TxFlags);
        formatterResolver.GetFormatterWithVerify<long[]>().Serialize(ref writer, value.ProbeClock, options);
        }

        /// <summary>
        /// Reads into locals first rather than into a new object, because all of the first nine
        /// values have to be known before the constructor can be called.
        /// </summary>
        public global::PribeZa.AudioPacket Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            // A nil in place of the whole array yields null and consumes the nil token, so the
            // caller's reader is positioned after it.
            if (reader.TryReadNil())
            {
                return null;
            }

            // Raises the reader's nesting depth and throws once it passes the limit in
            // options.Security, which bounds recursion through nested objects. It is paired with
            // the Depth decrement just before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            // Throws if the next token is not an array. The count it returns may be smaller or
            // larger than 19, and both cases are handled below.
            var length = reader.ReadArrayHeader();
            // Every slot starts at its type's default, so a slot absent from a short array reaches
            // the constructor as 0 or null. With length 5, for example, Type, Data, Channels,
            // Counter and Timestamp come from the stream, and DwellUs through SeqSkipTotal are
            // passed as 0.
            var __Type__ = default(byte);
            var __Data__ = default(byte[]);
            var __Channels__ = default(byte);
            var __Counter__ = default(ushort);
            var __Timestamp__ = default(long);
            var __DwellUs__ = default(long);
            var __RxPacketsTotal__ = default(long);
            var __UnderrunTotal__ = default(long);
            var __SeqSkipTotal__ = default(long);
            var __PrevData__ = default(byte[]);
            var __MeshData__ = default(byte[]);
            var __BlockSamples__ = default(ushort);
            var __ControlData__ = default(byte[]);
            var __Capabilities__ = default(byte);
            var __AudioStatus__ = default(global::PribeZa.PeerAudioStatus);
            var __BgmStamp__ = default(byte[]);
            var __QualityTotals__ = default(long[]);
            var __TxFlags__ = default(byte);
            var __ProbeClock__ = default(long[]);

            // Position in the array is the only field identifier. The loop has to consume exactly
            // one value per slot, in order, or every later slot would be read as the wrong field.
            for (int i = 0; i < length; i++)
            {
                // Switching on the slot index rather than on a key means the reader needs no
                // per-field markers on the wire; slot 3 is always Counter.
                switch (i)
                {
                    case 0:
                        // ReadByte accepts any MessagePack integer that fits in 0 to 255 and
                        // throws otherwise. It also throws on nil, so a byte slot cannot stand for
                        // an absent value.
                        __Type__ = reader.ReadByte();
                        continue;
                    case 1:
                        // ReadBytes yields null for a nil token. Otherwise ToArray copies the
                        // bytes into a new array, so the packet does not hold a view into the
                        // reader's buffer.
                        __Data__ = reader.ReadBytes()?.ToArray();
                        continue;
                    case 2:
                        __Channels__ = reader.ReadByte();
                        continue;
                    case 3:
                        // Counter is a ushort, so a stored value above 65535 or below zero makes
                        // ReadUInt16 throw instead of wrapping.
                        __Counter__ = reader.ReadUInt16();
                        continue;
                    case 4:
                        // Timestamp and the four counters after it are read as int64, matching the
                        // long locals declared above.
                        __Timestamp__ = reader.ReadInt64();
                        continue;
                    case 5:
                        __DwellUs__ = reader.ReadInt64();
                        continue;
                    case 6:
                        __RxPacketsTotal__ = reader.ReadInt64();
                        continue;
                    case 7:
                        __UnderrunTotal__ = reader.ReadInt64();
                        continue;
                    case 8:
                        __SeqSkipTotal__ = reader.ReadInt64();
                        continue;
                    case 9:
                        __PrevData__ = reader.ReadBytes()?.ToArray();
                        continue;
                    case 10:
                        __MeshData__ = reader.ReadBytes()?.ToArray();
                        continue;
                    case 11:
                        __BlockSamples__ = reader.ReadUInt16();
                        continue;
                    case 12:
                        __ControlData__ = reader.ReadBytes()?.ToArray();
                        continue;
                    case 13:
                        __Capabilities__ = reader.ReadByte();
                        continue;
                    case 14:
                        // Reads the nested status with the same formatter the resolver hands out
                        // for writing, so both directions use one layout. A nil here gives a null
                        // status.
                        __AudioStatus__ = formatterResolver.GetFormatterWithVerify<global::PribeZa.PeerAudioStatus>().Deserialize(ref reader, options);
                        continue;
                    case 15:
                        __BgmStamp__ = reader.ReadBytes()?.ToArray();
                        continue;
                    case 16:
                        // The same long[] formatter from options.Resolver is used for reading as
                        // for writing slot 16, so a null array round-trips as null.
                        __QualityTotals__ = formatterResolver.GetFormatterWithVerify<long[]>().Deserialize(ref reader, options);
                        continue;
                    case 17:
                        __TxFlags__ = reader.ReadByte();
                        continue;
                    case 18:
                        __ProbeClock__ = formatterResolver.GetFormatterWithVerify<long[]>().Deserialize(ref reader, options);
                        continue;
                    // Slots from 19 upward come from an array longer than this layout. Skip
                    // consumes each one whole, including any nested structure, so it does not
                    // disturb the read position.
                    default:
                        reader.Skip();
                        continue;
                }
            }

            // The first nine values go to the constructor in slot order, whether they came from
            // the stream or are still the defaults set above.
            var ____result = new global::PribeZa.AudioPacket(__Type__, __Data__, __Channels__, __Counter__, __Timestamp__, __DwellUs__, __RxPacketsTotal__, __UnderrunTotal__, __SeqSkipTotal__);
            // Each nested test applies one more property, according to how far the array reached.
            // With length 12, PrevData, MeshData and BlockSamples are set from the stream, while
            // ControlData through ProbeClock are not assigned and keep whatever the constructor
            // left in them, not the local defaults.
            if (length > 9)
            {
                ____result.PrevData = __PrevData__;
                if (length > 10)
                {
                    ____result.MeshData = __MeshData__;
                    if (length > 11)
                    {
                        ____result.BlockSamples = __BlockSamples__;
                        if (length > 12)
                        {
                            ____result.ControlData = __ControlData__;
                            if (length > 13)
                            {
                                ____result.Capabilities = __Capabilities__;
                                if (length > 14)
                                {
                                    ____result.AudioStatus = __AudioStatus__;
                                    if (length > 15)
                                    {
                                        ____result.BgmStamp = __BgmStamp__;
                                        if (length > 16)
                                        {
                                            ____result.QualityTotals = __QualityTotals__;
                                            if (length > 17)
                                            {
                                                ____result.TxFlags = __TxFlags__;
                                                if (length > 18)
                                                {
                                                    ____result.ProbeClock = __ProbeClock__;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

        // Undoes the DepthStep at the start, so the next sibling value is checked from the same
        // level.
        reader.Depth--;
            return ____result;
        }
    }

    /// <summary>
    /// Seven-slot array of plain integer fields. The resolver is never fetched because every slot
    /// is written and read directly by the writer and reader.
    /// </summary>
    internal sealed class BgmFollowReplyMessageFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::PribeZa.BgmFollowReplyMessage>
    {

        /// <summary>
        /// A null reply becomes nil. Otherwise the write order below is the slot layout: appending
        /// keeps older readers working through their default Skip arm, while inserting shifts every
        /// later slot.
        /// </summary>
        public void Serialize(ref MessagePackWriter writer, global::PribeZa.BgmFollowReplyMessage value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            writer.WriteArrayHeader(7);
            writer.Write(value.Version);
            writer.Write(value.RequestId);
            writer.Write(value.RequestKind);
            writer.Write(value.Result);
            writer.Write(value.Reason);
            writer.Write(value.GrantMs);
            writer.Write(value.Rev);
        }

        /// <summary>
        /// Builds the object with its parameterless constructor and assigns properties as the slots
        /// arrive. A four-slot array therefore sets Version through Result and leaves Reason,
        /// GrantMs and Rev untouched.
        /// </summary>
        public global::PribeZa.BgmFollowReplyMessage Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            // Each object formatter here takes one depth step, even for flat types like this one,
            // and gives it back at the end.
            options.Security.DepthStep(ref reader);
            var length = reader.ReadArrayHeader();
            var __result = new global::PribeZa.BgmFollowReplyMessage();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __result.Version = reader.ReadByte();
                        continue;
                    case 1:
                        // RequestId and Rev are read as uint32, so a negative stored integer or
                        // one above the uint range makes ReadUInt32 throw.
                        __result.RequestId = reader.ReadUInt32();
                        continue;
                    case 2:
                        __result.RequestKind = reader.ReadByte();
                        continue;
                    case 3:
                        __result.Result = reader.ReadByte();
                        continue;
                    case 4:
                        __result.Reason = reader.ReadByte();
                        continue;
                    case 5:
                        // GrantMs is a signed 32-bit value, so negative numbers round-trip; all
                        // the other slots in this message are unsigned.
                        __result.GrantMs = reader.ReadInt32();
                        continue;
                    case 6:
                        __result.Rev = reader.ReadUInt32();
                        continue;
                    // Slots beyond 6 are skipped whole, so a longer reply still decodes into the
                    // first seven properties.
                    default:
                        reader.Skip();
                        continue;
                }
            }

            reader.Depth--;
            return __result;
        }
    }

    /// <summary>
    /// Seven-slot array in which two slots, SoundId and ReadyBuilds, carry raw byte arrays and the
    /// rest are small integers. It follows the same null, depth and slot rules as the reply
    /// formatter above.
    /// </summary>
    internal sealed class BgmFollowRequestMessageFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::PribeZa.BgmFollowRequestMessage>
    {

        public void Serialize(ref MessagePackWriter writer, global::PribeZa.BgmFollowRequestMessage value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            // The header count 7 covers the byte-array slots too. Each array is one binary token,
            // however long it is, so it occupies exactly one slot.
            writer.WriteArrayHeader(7);
            writer.Write(value.Version);
            writer.Write(value.RequestId);
            writer.Write(value.Kind);
            writer.Write(value.SoundId);
            writer.Write(value.Rev);
            writer.Write(value.Reason);
            writer.Write(value.ReadyBuilds);
        }

        public global::PribeZa.BgmFollowRequestMessage Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            // Depth step first, so even a flat message counts against the options' nesting limit.
            options.Security.DepthStep(ref reader);
            var length = reader.ReadArrayHeader();
            var __result = new global::PribeZa.BgmFollowRequestMessage();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __result.Version = reader.ReadByte();
                        continue;
                    case 1:
                        __result.RequestId = reader.ReadUInt32();
                        continue;
                    case 2:
                        __result.Kind = reader.ReadByte();
                        continue;
                    case 3:
                        // A nil SoundId comes back as null, while an empty binary comes back as a
                        // zero-length array, so the two stay distinct across a round trip.
                        __result.SoundId = reader.ReadBytes()?.ToArray();
                        continue;
                    case 4:
                        __result.Rev = reader.ReadUInt32();
                        continue;
                    case 5:
                        __result.Reason = reader.ReadByte();
                        continue;
                    case 6:
                        // ReadyBuilds is copied out of the reader the same way, so the message
                        // owns its arrays after Deserialize returns.
                        __result.ReadyBuilds = reader.ReadBytes()?.ToArray();
                        continue;
                    default:
                        reader.Skip();
                        continue;
                }
            }

            reader.Depth--;
            return __result;
        }
    }

    /// <summary>
    /// A 45-slot array, of which slots 30 to 39 are written as nil and never read into any
    /// property. Most optional values are nullable and go through the resolver, so a missing value
    /// travels as nil and comes back null rather than zero. Only Version, Rev, State, the two id
    /// arrays and the two follow flags use direct reads.
    /// </summary>
    internal sealed class BgmStateMessageFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::PribeZa.BgmStateMessage>
    {

        public void Serialize(ref MessagePackWriter writer, global::PribeZa.BgmStateMessage value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

        var formatterResolver = options.Resolver;
        // 45 = 30 leading slots + 10 nil placeholders + 5 metronome slots. The metronome values
        // have to stay at 40 to 44, because Deserialize reads them by those exact numbers.
        writer.WriteArrayHeader(45);
        writer.Write(value.Version);
        writer.Write(value.Rev);
        writer.Write(value.State);
        writer.Write(value.AudioId);
        writer.Write(value.SoundId);
        // String and nullable slots use the standard formatters from options.Resolver, which write
        // nil for null. These types are not in this resolver's table, so options.Resolver must
        // reach a resolver that covers them.
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Ext, options);
        formatterResolver.GetFormatterWithVerify<long?>().Serialize(ref writer, value.ByteSize, options);
        formatterResolver.GetFormatterWithVerify<long?>().Serialize(ref writer, value.SoundBytes, options);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Title, options);
        formatterResolver.GetFormatterWithVerify<long?>().Serialize(ref writer, value.DurationFrames, options);
        formatterResolver.GetFormatterWithVerify<int?>().Serialize(ref writer, value.SampleRate, options);
        formatterResolver.GetFormatterWithVerify<double?>().Serialize(ref writer, value.Speed, options);
        formatterResolver.GetFormatterWithVerify<int?>().Serialize(ref writer, value.KeySemitones, options);
        formatterResolver.GetFormatterWithVerify<float?>().Serialize(ref writer, value.VcAmount, options);
        formatterResolver.GetFormatterWithVerify<float?>().Serialize(ref writer, value.VcFundamental, options);
        formatterResolver.GetFormatterWithVerify<float?>().Serialize(ref writer, value.VcCore, options);
        formatterResolver.GetFormatterWithVerify<float?>().Serialize(ref writer, value.VcPresence, options);
        formatterResolver.GetFormatterWithVerify<float?>().Serialize(ref writer, value.VcSide, options);
        formatterResolver.GetFormatterWithVerify<int?>().Serialize(ref writer, value.SongChannels, options);
        formatterResolver.GetFormatterWithVerify<int?>().Serialize(ref writer, value.ProgramChannels, options);
        formatterResolver.GetFormatterWithVerify<int?>().Serialize(ref writer, value.SendChannels, options);
        formatterResolver.GetFormatterWithVerify<long?>().Serialize(ref writer, value.SegStart, options);
        // FollowAllowed and OfferTransfer are plain bools, so they always carry true or false. A
        // nil in either slot makes ReadBoolean throw.
        writer.Write(value.FollowAllowed);
        writer.Write(value.OfferTransfer);
        formatterResolver.GetFormatterWithVerify<int?>().Serialize(ref writer, value.VoiceLagFrames, options);
        formatterResolver.GetFormatterWithVerify<byte?>().Serialize(ref writer, value.VoiceLagBasis, options);
        formatterResolver.GetFormatterWithVerify<uint?>().Serialize(ref writer, value.BuildRev, options);
        formatterResolver.GetFormatterWithVerify<long?>().Serialize(ref writer, value.BuildChainStart, options);
        formatterResolver.GetFormatterWithVerify<int?>().Serialize(ref writer, value.BuildLap, options);
        formatterResolver.GetFormatterWithVerify<byte?>().Serialize(ref writer, value.BuildInput, options);
        // Ten nil tokens keep slots 30 through 39 occupied so that the metronome values land at
        // 40. Adding or removing one would move those values and break readers that rely on the
        // fixed numbers.
        writer.WriteNil();
        writer.WriteNil();
        writer.WriteNil();
        writer.WriteNil();
        writer.WriteNil();
        writer.WriteNil();
        writer.WriteNil();
        writer.WriteNil();
        writer.WriteNil();
        writer.WriteNil();
        // Metronome slots start right after the tenth placeholder nil; MetronomeBpm has to be the
        // 41st value written.
        formatterResolver.GetFormatterWithVerify<double?>().Serialize(ref writer, value.MetronomeBpm, options);
        formatterResolver.GetFormatterWithVerify<double?>().Serialize(ref writer, value.MetronomeStartSec, options);
        formatterResolver.GetFormatterWithVerify<int?>().Serialize(ref writer, value.MetronomeBeatsPerBar, options);
        formatterResolver.GetFormatterWithVerify<float?>().Serialize(ref writer, value.MetronomeVolume, options);
        formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.MetronomeAudible, options);
        }

        /// <summary>
        /// Same slot loop as the other formatters. Reading stops at whatever length the array
        /// declares, so a 30-slot message leaves every metronome property at its constructor value.
        /// </summary>
        public global::PribeZa.BgmStateMessage Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            // The resolver is fetched once here and reused for every nullable and string slot in
            // the loop.
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __result = new global::PribeZa.BgmStateMessage();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __result.Version = reader.ReadByte();
                        continue;
                    case 1:
                        __result.Rev = reader.ReadUInt32();
                        continue;
                    case 2:
                        __result.State = reader.ReadByte();
                        continue;
                    case 3:
                        // AudioId and SoundId are byte arrays copied out of the reader; nil gives
                        // null.
                        __result.AudioId = reader.ReadBytes()?.ToArray();
                        continue;
                    case 4:
                        __result.SoundId = reader.ReadBytes()?.ToArray();
                        continue;
                    case 5:
                        __result.Ext = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 6:
                        // Nullable slots decode nil to null and otherwise to the stored number, so
                        // null and zero stay distinct, unlike the plain numeric slots above.
                        __result.ByteSize = formatterResolver.GetFormatterWithVerify<long?>().Deserialize(ref reader, options);
                        continue;
                    case 7:
                        __result.SoundBytes = formatterResolver.GetFormatterWithVerify<long?>().Deserialize(ref reader, options);
                        continue;
                    case 8:
                        __result.Title = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 9:
                        __result.DurationFrames = formatterResolver.GetFormatterWithVerify<long?>().Deserialize(ref reader, options);
                        continue;
                    case 10:
                        __result.SampleRate = formatterResolver.GetFormatterWithVerify<int?>().Deserialize(ref reader, options);
                        continue;
                    case 11:
                        __result.Speed = formatterResolver.GetFormatterWithVerify<double?>().Deserialize(ref reader, options);
                        continue;
                    case 12:
                        __result.KeySemitones = formatterResolver.GetFormatterWithVerify<int?>().Deserialize(ref reader, options);
                        continue;
                    case 13:
                        __result.VcAmount = formatterResolver.GetFormatterWithVerify<float?>().Deserialize(ref reader, options);
                        continue;
                    case 14:
                        __result.VcFundamental = formatterResolver.GetFormatterWithVerify<float?>().Deserialize(ref reader, options);
                        continue;
                    case 15:
                        __result.VcCore = formatterResolver.GetFormatterWithVerify<float?>().Deserialize(ref reader, options);
                        continue;
                    case 16:
                        __result.VcPresence = formatterResolver.GetFormatterWithVerify<float?>().Deserialize(ref reader, options);
                        continue;
                    case 17:
                        __result.VcSide = formatterResolver.GetFormatterWithVerify<float?>().Deserialize(ref reader, options);
                        continue;
                    case 18:
                        __result.SongChannels = formatterResolver.GetFormatterWithVerify<int?>().Deserialize(ref reader, options);
                        continue;
                    case 19:
                        __result.ProgramChannels = formatterResolver.GetFormatterWithVerify<int?>().Deserialize(ref reader, options);
                        continue;
                    case 20:
                        __result.SendChannels = formatterResolver.GetFormatterWithVerify<int?>().Deserialize(ref reader, options);
                        continue;
                    case 21:
                        __result.SegStart = formatterResolver.GetFormatterWithVerify<long?>().Deserialize(ref reader, options);
                        continue;
                    case 22:
                        // ReadBoolean accepts only a MessagePack true or false token here, which
                        // is why these two fields cannot be absent.
                        __result.FollowAllowed = reader.ReadBoolean();
                        continue;
                    case 23:
                        __result.OfferTransfer = reader.ReadBoolean();
                        continue;
                    case 24:
                        __result.VoiceLagFrames = formatterResolver.GetFormatterWithVerify<int?>().Deserialize(ref reader, options);
                        continue;
                    case 25:
                        __result.VoiceLagBasis = formatterResolver.GetFormatterWithVerify<byte?>().Deserialize(ref reader, options);
                        continue;
                    case 26:
                        __result.BuildRev = formatterResolver.GetFormatterWithVerify<uint?>().Deserialize(ref reader, options);
                        continue;
                    case 27:
                        __result.BuildChainStart = formatterResolver.GetFormatterWithVerify<long?>().Deserialize(ref reader, options);
                        continue;
                    case 28:
                        __result.BuildLap = formatterResolver.GetFormatterWithVerify<int?>().Deserialize(ref reader, options);
                        continue;
                    case 29:
                        __result.BuildInput = formatterResolver.GetFormatterWithVerify<byte?>().Deserialize(ref reader, options);
                        continue;
                    // There is no case for slots 30 to 39. Those placeholder slots fall to the
                    // default arm and are skipped, whatever they hold.
                    case 40:
                        __result.MetronomeBpm = formatterResolver.GetFormatterWithVerify<double?>().Deserialize(ref reader, options);
                        continue;
                    case 41:
                        __result.MetronomeStartSec = formatterResolver.GetFormatterWithVerify<double?>().Deserialize(ref reader, options);
                        continue;
                    case 42:
                        __result.MetronomeBeatsPerBar = formatterResolver.GetFormatterWithVerify<int?>().Deserialize(ref reader, options);
                        continue;
                    case 43:
                        __result.MetronomeVolume = formatterResolver.GetFormatterWithVerify<float?>().Deserialize(ref reader, options);
                        continue;
                    case 44:
                        __result.MetronomeAudible = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                        continue;
                    // Besides the placeholder slots 30 to 39, any slot beyond 44 also ends up
                    // here.
                    default:
                        reader.Skip();
                        continue;
                }
            }

            reader.Depth--;
            return __result;
        }
    }

    /// <summary>
    /// Seven-slot array that mixes direct reads of the numeric and bool fields with resolver
    /// lookups for the Guid, the string and the nullable long.
    /// </summary>
    internal sealed class LyricsSyncContextFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::PribeZa.LyricsSyncContext>
    {

        public void Serialize(ref MessagePackWriter writer, global::PribeZa.LyricsSyncContext value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

        var formatterResolver = options.Resolver;
        // The header is written before any value, and the slot count must match the seven values
        // written after it.
        writer.WriteArrayHeader(7);
        writer.Write(value.Version);
        // Guid is not a MessagePack primitive type. Its encoding comes from whichever Guid
        // formatter options.Resolver supplies, so reading it back needs the same resolver setup.
        formatterResolver.GetFormatterWithVerify<global::System.Guid>().Serialize(ref writer, value.SessionId, options);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Title, options);
        // DurationMs is nullable, so an unknown duration travels as nil rather than as zero.
        formatterResolver.GetFormatterWithVerify<long?>().Serialize(ref writer, value.DurationMs, options);
        writer.Write(value.LyricsRevision);
        writer.Write(value.IsPlaying);
        writer.Write(value.LyricsOffsetMs);
        }

        public global::PribeZa.LyricsSyncContext Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __result = new global::PribeZa.LyricsSyncContext();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __result.Version = reader.ReadByte();
                        continue;
                    case 1:
                        __result.SessionId = formatterResolver.GetFormatterWithVerify<global::System.Guid>().Deserialize(ref reader, options);
                        continue;
                    case 2:
                        __result.Title = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 3:
                        // Read through the nullable formatter, so nil comes back as null instead
                        // of throwing.
                        __result.DurationMs = formatterResolver.GetFormatterWithVerify<long?>().Deserialize(ref reader, options);
                        continue;
                    case 4:
                        // LyricsRevision is unsigned 64-bit, so a negative stored integer makes
                        // ReadUInt64 throw.
                        __result.LyricsRevision = reader.ReadUInt64();
                        continue;
                    case 5:
                        __result.IsPlaying = reader.ReadBoolean();
                        continue;
                    case 6:
                        // LyricsOffsetMs is a signed int, so negative offsets round-trip.
                        __result.LyricsOffsetMs = reader.ReadInt32();
                        continue;
                    default:
                        reader.Skip();
                        continue;
                }
            }

            reader.Depth--;
            return __result;
        }
    }

    /// <summary>
    /// Eleven-slot array of primitives describing one peer's audio state. Besides standing alone,
    /// it fills slot 14 of AudioPacket, which reaches this formatter through the resolver.
    /// </summary>
    internal sealed class PeerAudioStatusFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::PribeZa.PeerAudioStatus>
    {

        public void Serialize(ref MessagePackWriter writer, global::PribeZa.PeerAudioStatus value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            // All eleven values are non-nullable, so every slot always carries a concrete value;
            // only the whole status can be nil.
            writer.WriteArrayHeader(11);
            writer.Write(value.Sequence);
            writer.Write(value.InputMode);
            writer.Write(value.Running);
            writer.Write(value.MicMuted);
            writer.Write(value.MicSendEnabled);
            writer.Write(value.ReverbEnabled);
            writer.Write(value.ReverbSend);
            writer.Write(value.SampleRate);
            writer.Write(value.CaptureBlockSamples);
            writer.Write(value.NetKind);
            writer.Write(value.WifiSignalPercent);
        }

        public global::PribeZa.PeerAudioStatus Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            var length = reader.ReadArrayHeader();
            // A status array shorter than 11 leaves the later fields as the constructor set them.
            // For example, a three-slot array sets Sequence, InputMode and Running only.
            var __result = new global::PribeZa.PeerAudioStatus();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        // Sequence is int64, so a larger stored unsigned value makes ReadInt64
                        // throw.
                        __result.Sequence = reader.ReadInt64();
                        continue;
                    case 1:
                        __result.InputMode = reader.ReadByte();
                        continue;
                    case 2:
                        __result.Running = reader.ReadBoolean();
                        continue;
                    case 3:
                        __result.MicMuted = reader.ReadBoolean();
                        continue;
                    case 4:
                        __result.MicSendEnabled = reader.ReadBoolean();
                        continue;
                    case 5:
                        __result.ReverbEnabled = reader.ReadBoolean();
                        continue;
                    case 6:
                        // ReverbSend is read as a single-precision float.
                        __result.ReverbSend = reader.ReadSingle();
                        continue;
                    case 7:
                        __result.SampleRate = reader.ReadInt32();
                        continue;
                    case 8:
                        __result.CaptureBlockSamples = reader.ReadInt32();
                        continue;
                    case 9:
                        __result.NetKind = reader.ReadByte();
                        continue;
                    case 10:
                        // WifiSignalPercent is a signed byte, so it holds -128 to 127, and
                        // ReadSByte throws on anything outside that range.
                        __result.WifiSignalPercent = reader.ReadSByte();
                        continue;
                    default:
                        reader.Skip();
                        continue;
                }
            }

            reader.Depth--;
            return __result;
        }
    }

    /// <summary>
    /// Nine-slot array holding two strings followed by seven int32 timings. It is used on its own
    /// and as the element type of PeerMeshReport.Entries, through the list formatter at table key
    /// 1.
    /// </summary>
    internal sealed class PeerMeshEntryFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::PribeZa.PeerMeshEntry>
    {

        public void Serialize(ref MessagePackWriter writer, global::PribeZa.PeerMeshEntry value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

        var formatterResolver = options.Resolver;
        writer.WriteArrayHeader(9);
        // UserName and UserId go through the string formatter, so null names travel as nil.
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.UserName, options);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.UserId, options);
        // The seven timing fields are written directly as integers, in the order that cases 2 to 8
        // read them.
        writer.Write(value.PingMs);
        writer.Write(value.ProbeRttMs);
        writer.Write(value.NetRttMs);
        writer.Write(value.ForwardMs);
        writer.Write(value.BackwardMs);
        writer.Write(value.AgeMs);
        writer.Write(value.SilentMs);
        }

        public global::PribeZa.PeerMeshEntry Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __result = new global::PribeZa.PeerMeshEntry();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __result.UserName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 1:
                        __result.UserId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 2:
                        // Every timing slot is int32, so a stored value outside that range makes
                        // ReadInt32 throw.
                        __result.PingMs = reader.ReadInt32();
                        continue;
                    case 3:
                        __result.ProbeRttMs = reader.ReadInt32();
                        continue;
                    case 4:
                        __result.NetRttMs = reader.ReadInt32();
                        continue;
                    case 5:
                        __result.ForwardMs = reader.ReadInt32();
                        continue;
                    case 6:
                        __result.BackwardMs = reader.ReadInt32();
                        continue;
                    case 7:
                        __result.AgeMs = reader.ReadInt32();
                        continue;
                    case 8:
                        __result.SilentMs = reader.ReadInt32();
                        continue;
                    default:
                        reader.Skip();
                        continue;
                }
            }

            reader.Depth--;
            return __result;
        }
    }

    /// <summary>
    /// Two-slot array: a version byte and the list of mesh entries.
    /// </summary>
    internal sealed class PeerMeshReportFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::PribeZa.PeerMeshReport>
    {

        public void Serialize(ref MessagePackWriter writer, global::PribeZa.PeerMeshReport value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

        var formatterResolver = options.Resolver;
        writer.WriteArrayHeader(2);
        writer.Write(value.Version);
        // The list type is key 1 in this resolver's table, so this resolves to
        // ListFormatter<PeerMeshEntry>. That formatter writes nil for a null list and otherwise an
        // array whose elements go through PeerMeshEntryFormatter.
        formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::PribeZa.PeerMeshEntry>>().Serialize(ref writer, value.Entries, options);
        }

        public global::PribeZa.PeerMeshReport Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __result = new global::PribeZa.PeerMeshReport();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        // Version is a single byte, so values above 255 make ReadByte throw.
                        __result.Version = reader.ReadByte();
                        continue;
                    case 1:
                        // Each entry read takes its own depth step inside PeerMeshEntryFormatter,
                        // on top of the one taken for this report.
                        __result.Entries = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::PribeZa.PeerMeshEntry>>().Deserialize(ref reader, options);
                        continue;
                    default:
                        reader.Skip();
                        continue;
                }
            }

            reader.Depth--;
            return __result;
        }
    }

    /// <summary>
    /// Two-slot array holding an on/off flag and a float amount. It appears as slot 3 of
    /// WorldScenePostProcessSettings.
    /// </summary>
    internal sealed class WorldSceneBlurSettingsFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::PribeZa.WorldSceneBlurSettings>
    {

        public void Serialize(ref MessagePackWriter writer, global::PribeZa.WorldSceneBlurSettings value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            // No resolver is fetched, because both values are written directly.
            writer.WriteArrayHeader(2);
            writer.Write(value.Enabled);
            writer.Write(value.Amount);
        }

        public global::PribeZa.WorldSceneBlurSettings Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            var length = reader.ReadArrayHeader();
            var __result = new global::PribeZa.WorldSceneBlurSettings();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        // A one-slot array sets Enabled only and leaves Amount unassigned.
                        __result.Enabled = reader.ReadBoolean();
                        continue;
                    case 1:
                        __result.Amount = reader.ReadSingle();
                        continue;
                    default:
                        reader.Skip();
                        continue;
                }
            }

            reader.Depth--;
            return __result;
        }
    }

    /// <summary>
    /// Five float slots with no on/off flag. It appears as slot 1 of WorldScenePostProcessSettings.
    /// </summary>
    internal sealed class WorldSceneColorGradeSettingsFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::PribeZa.WorldSceneColorGradeSettings>
    {

        public void Serialize(ref MessagePackWriter writer, global::PribeZa.WorldSceneColorGradeSettings value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            // Floats are written with the writer's single-precision encoding, in the order
            // Exposure, Contrast, Saturation, Temperature, Tint.
            writer.WriteArrayHeader(5);
            writer.Write(value.Exposure);
            writer.Write(value.Contrast);
            writer.Write(value.Saturation);
            writer.Write(value.Temperature);
            writer.Write(value.Tint);
        }

        public global::PribeZa.WorldSceneColorGradeSettings Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            var length = reader.ReadArrayHeader();
            var __result = new global::PribeZa.WorldSceneColorGradeSettings();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        // A three-slot array sets Exposure, Contrast and Saturation and leaves
                        // Temperature and Tint as the constructor set them.
                        __result.Exposure = reader.ReadSingle();
                        continue;
                    case 1:
                        __result.Contrast = reader.ReadSingle();
                        continue;
                    case 2:
                        __result.Saturation = reader.ReadSingle();
                        continue;
                    case 3:
                        __result.Temperature = reader.ReadSingle();
                        continue;
                    case 4:
                        __result.Tint = reader.ReadSingle();
                        continue;
                    default:
                        reader.Skip();
                        continue;
                }
            }

            reader.Depth--;
            return __result;
        }
    }

    /// <summary>
    /// Five slots holding a flag, three floats and a color string. The string is the only reason
    /// the resolver is fetched.
    /// </summary>
    internal sealed class WorldSceneGlowSettingsFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::PribeZa.WorldSceneGlowSettings>
    {

        public void Serialize(ref MessagePackWriter writer, global::PribeZa.WorldSceneGlowSettings value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

        var formatterResolver = options.Resolver;
        writer.WriteArrayHeader(5);
        writer.Write(value.Enabled);
        writer.Write(value.Strength);
        writer.Write(value.Spread);
        writer.Write(value.Threshold);
        // Color is written as a string through the resolver, so a null color travels as nil and
        // comes back null.
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Color, options);
        }

        public global::PribeZa.WorldSceneGlowSettings Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __result = new global::PribeZa.WorldSceneGlowSettings();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __result.Enabled = reader.ReadBoolean();
                        continue;
                    case 1:
                        __result.Strength = reader.ReadSingle();
                        continue;
                    case 2:
                        __result.Spread = reader.ReadSingle();
                        continue;
                    case 3:
                        __result.Threshold = reader.ReadSingle();
                        continue;
                    case 4:
                        // Color is the last slot, so a four-slot glow array leaves it unassigned.
                        __result.Color = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    default:
                        reader.Skip();
                        continue;
                }
            }

            reader.Depth--;
            return __result;
        }
    }

    /// <summary>
    /// Three-slot array holding an int version, the id of the active set and the list of sets. It
    /// is used as slot 10 of WorldSyncSnapshot.
    /// </summary>
    internal sealed class WorldScenePostProcessLibraryFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::PribeZa.WorldScenePostProcessLibrary>
    {

        public void Serialize(ref MessagePackWriter writer, global::PribeZa.WorldScenePostProcessLibrary value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

        var formatterResolver = options.Resolver;
        writer.WriteArrayHeader(3);
        writer.Write(value.Version);
        // ActiveSetId is an ordinary string; this formatter does not check that it matches an Id
        // in Sets.
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ActiveSetId, options);
        // List<WorldScenePostProcessSet> is table key 2, so each set goes through
        // WorldScenePostProcessSetFormatter, and below that through the settings and effect
        // formatters.
        formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::PribeZa.WorldScenePostProcessSet>>().Serialize(ref writer, value.Sets, options);
        }

        public global::PribeZa.WorldScenePostProcessLibrary Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __result = new global::PribeZa.WorldScenePostProcessLibrary();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        // Version here is an int32, unlike the byte versions in the audio and sync
                        // messages, so it is read with ReadInt32.
                        __result.Version = reader.ReadInt32();
                        continue;
                    case 1:
                        __result.ActiveSetId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 2:
                        // A nil list comes back null. Otherwise each element is decoded as a full
                        // set array, with its own depth steps.
                        __result.Sets = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::PribeZa.WorldScenePostProcessSet>>().Deserialize(ref reader, options);
                        continue;
                    default:
                        reader.Skip();
                        continue;
                }
            }

            reader.Depth--;
            return __result;
        }
    }

    /// <summary>
    /// Six-slot array holding an id, a name, a sort order, a standard flag, a revision and the
    /// settings block. It appears both in the library's list and as slot 47 of WorldSyncOperation.
    /// </summary>
    internal sealed class WorldScenePostProcessSetFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::PribeZa.WorldScenePostProcessSet>
    {

        public void Serialize(ref MessagePackWriter writer, global::PribeZa.WorldScenePostProcessSet value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

        var formatterResolver = options.Resolver;
        writer.WriteArrayHeader(6);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Id, options);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Name, options);
        writer.Write(value.SortOrder);
        // IsStandard and SortOrder are plain values, so they cannot be nil; Revision is an int64.
        writer.Write(value.IsStandard);
        writer.Write(value.Revision);
        // Settings resolves to WorldScenePostProcessSettingsFormatter (key 21), which adds another
        // nesting level with its four effect blocks.
        formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldScenePostProcessSettings>().Serialize(ref writer, value.Settings, options);
        }

        public global::PribeZa.WorldScenePostProcessSet Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __result = new global::PribeZa.WorldScenePostProcessSet();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __result.Id = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 1:
                        __result.Name = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 2:
                        __result.SortOrder = reader.ReadInt32();
                        continue;
                    case 3:
                        __result.IsStandard = reader.ReadBoolean();
                        continue;
                    case 4:
                        // Revision is read as int64 to match the long written by Serialize.
                        __result.Revision = reader.ReadInt64();
                        continue;
                    case 5:
                        __result.Settings = formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldScenePostProcessSettings>().Deserialize(ref reader, options);
                        continue;
                    default:
                        reader.Skip();
                        continue;
                }
            }

            reader.Depth--;
            return __result;
        }
    }

    /// <summary>
    /// Five-slot array: a master flag followed by four nested effect blocks, each handled by a
    /// separate formatter from this resolver's table (keys 17, 18, 16 and 23).
    /// </summary>
    internal sealed class WorldScenePostProcessSettingsFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::PribeZa.WorldScenePostProcessSettings>
    {

        public void Serialize(ref MessagePackWriter writer, global::PribeZa.WorldScenePostProcessSettings value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

        var formatterResolver = options.Resolver;
        writer.WriteArrayHeader(5);
        writer.Write(value.Enabled);
        // Each effect block is written as its own array, or as nil when the property is null. The
        // order is grade, glow, blur, vignette, and it has to match Deserialize's cases 1 to 4.
        formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldSceneColorGradeSettings>().Serialize(ref writer, value.Grade, options);
        formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldSceneGlowSettings>().Serialize(ref writer, value.Glow, options);
        formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldSceneBlurSettings>().Serialize(ref writer, value.Blur, options);
        formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldSceneVignetteSettings>().Serialize(ref writer, value.Vignette, options);
        }

        public global::PribeZa.WorldScenePostProcessSettings Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __result = new global::PribeZa.WorldScenePostProcessSettings();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        // Enabled is read first; the effect blocks that follow each take their own
                        // depth step.
                        __result.Enabled = reader.ReadBoolean();
                        continue;
                    case 1:
                        // A nil block comes back as null rather than as an object filled with
                        // defaults.
                        __result.Grade = formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldSceneColorGradeSettings>().Deserialize(ref reader, options);
                        continue;
                    case 2:
                        __result.Glow = formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldSceneGlowSettings>().Deserialize(ref reader, options);
                        continue;
                    case 3:
                        __result.Blur = formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldSceneBlurSettings>().Deserialize(ref reader, options);
                        continue;
                    case 4:
                        __result.Vignette = formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldSceneVignetteSettings>().Deserialize(ref reader, options);
                        continue;
                    default:
                        reader.Skip();
                        continue;
                }
            }

            reader.Depth--;
            return __result;
        }
    }

    /// <summary>
    /// Seven-slot array describing a scene switch: two string ids, a target revision, a transition
    /// enum, a duration, a start time in Unix milliseconds and an ActivationProof string. It
    /// appears as slot 17 of WorldSyncMessage.
    /// </summary>
    internal sealed class WorldSceneSwitchPlanFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::PribeZa.WorldSceneSwitchPlan>
    {

        public void Serialize(ref MessagePackWriter writer, global::PribeZa.WorldSceneSwitchPlan value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

        var formatterResolver = options.Resolver;
        writer.WriteArrayHeader(7);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.RequestId, options);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.TargetWorldId, options);
        writer.Write(value.TargetRevision);
        // The transition enum goes through the resolver, which returns
        // WorldVisualTransitionFormatter (key 7), and it is written as one byte.
        formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldVisualTransition>().Serialize(ref writer, value.Transition, options);
        // DurationMilliseconds is int32, while StartUnixMilliseconds is int64, because millisecond
        // timestamps exceed the int32 range.
        writer.Write(value.DurationMilliseconds);
        writer.Write(value.StartUnixMilliseconds);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ActivationProof, options);
        }

        public global::PribeZa.WorldSceneSwitchPlan Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __result = new global::PribeZa.WorldSceneSwitchPlan();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __result.RequestId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 1:
                        __result.TargetWorldId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 2:
                        // TargetRevision is an int64, read directly.
                        __result.TargetRevision = reader.ReadInt64();
                        continue;
                    case 3:
                        // A transition stored as anything other than an integer from 0 to 255
                        // makes the enum formatter's ReadByte throw.
                        __result.Transition = formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldVisualTransition>().Deserialize(ref reader, options);
                        continue;
                    case 4:
                        __result.DurationMilliseconds = reader.ReadInt32();
                        continue;
                    case 5:
                        // Read as int64 to match the long written by Serialize.
                        __result.StartUnixMilliseconds = reader.ReadInt64();
                        continue;
                    case 6:
                        __result.ActivationProof = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    default:
                        reader.Skip();
                        continue;
                }
            }

            reader.Depth--;
            return __result;
        }
    }

    /// <summary>
    /// Four slots holding a flag, two floats and a color string; it appears as slot 4 of
    /// WorldScenePostProcessSettings.
    /// </summary>
    internal sealed class WorldSceneVignetteSettingsFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::PribeZa.WorldSceneVignetteSettings>
    {

        public void Serialize(ref MessagePackWriter writer, global::PribeZa.WorldSceneVignetteSettings value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

        var formatterResolver = options.Resolver;
        writer.WriteArrayHeader(4);
        writer.Write(value.Enabled);
        writer.Write(value.Amount);
        writer.Write(value.Curve);
        // Color is written through the resolver's string formatter, so null survives as nil.
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Color, options);
        }

        public global::PribeZa.WorldSceneVignetteSettings Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __result = new global::PribeZa.WorldSceneVignetteSettings();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __result.Enabled = reader.ReadBoolean();
                        continue;
                    case 1:
                        __result.Amount = reader.ReadSingle();
                        continue;
                    case 2:
                        __result.Curve = reader.ReadSingle();
                        continue;
                    case 3:
                        __result.Color = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    default:
                        reader.Skip();
                        continue;
                }
            }

            reader.Depth--;
            return __result;
        }
    }

    /// <summary>
    /// A 21-slot envelope. It carries header values (protocol version, message type, session id and
    /// epoch, sender, sequence, revision), an optional operation, chunk fields with a byte payload
    /// and a second byte array named Sha256, and optional world, controller, scene-switch and
    /// participant data.
    /// </summary>
    internal sealed class WorldSyncMessageFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::PribeZa.WorldSyncMessage>
    {

        public void Serialize(ref MessagePackWriter writer, global::PribeZa.WorldSyncMessage value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

        var formatterResolver = options.Resolver;
        // All 21 slots are written even when most are null for a given message type; null
        // references become nil but still occupy their slot.
        writer.WriteArrayHeader(21);
        writer.Write(value.ProtocolVersion);
        // MessageType is key 5 in the table and travels as one byte.
        formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldSyncMessageType>().Serialize(ref writer, value.MessageType, options);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.SessionId, options);
        writer.Write(value.SessionEpoch);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.SenderId, options);
        writer.Write(value.Sequence);
        writer.Write(value.SessionRevision);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.OperationId, options);
        // The nested operation is a full 71-slot WorldSyncOperation array or nil, yet it still
        // counts as a single slot in this message's header.
        formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldSyncOperation>().Serialize(ref writer, value.Operation, options);
        // ChunkIndex, ChunkCount and TotalBytes are int32 values written ahead of the byte
        // payload.
        writer.Write(value.ChunkIndex);
        writer.Write(value.ChunkCount);
        writer.Write(value.TotalBytes);
        // Payload and Sha256 are byte arrays written in binary form, and a null array is written
        // as nil.
        writer.Write(value.Payload);
        writer.Write(value.Sha256);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.WorldId, options);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ActivationProof, options);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ControllerUserId, options);
        // SceneSwitch resolves to WorldSceneSwitchPlanFormatter (key 22) and nests its own
        // seven-slot array here.
        formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldSceneSwitchPlan>().Serialize(ref writer, value.SceneSwitch, options);
        // string[] is not in this resolver's table and comes from options.Resolver; a null array
        // travels as nil.
        formatterResolver.GetFormatterWithVerify<string[]>().Serialize(ref writer, value.Participants, options);
        // ItemKindLevel and CanvasLevel are plain bytes written last, in slots 19 and 20.
        writer.Write(value.ItemKindLevel);
        writer.Write(value.CanvasLevel);
        }

        public global::PribeZa.WorldSyncMessage Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __result = new global::PribeZa.WorldSyncMessage();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        // ProtocolVersion is read as a byte, so a stored value above 255 makes
                        // ReadByte throw before any other slot is read.
                        __result.ProtocolVersion = reader.ReadByte();
                        continue;
                    case 1:
                        __result.MessageType = formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldSyncMessageType>().Deserialize(ref reader, options);
                        continue;
                    case 2:
                        __result.SessionId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 3:
                        __result.SessionEpoch = reader.ReadInt64();
                        continue;
                    case 4:
                        __result.SenderId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 5:
                        // Sequence is uint32, so a negative stored value makes ReadUInt32 throw.
                        __result.Sequence = reader.ReadUInt32();
                        continue;
                    case 6:
                        __result.SessionRevision = reader.ReadInt64();
                        continue;
                    case 7:
                        __result.OperationId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 8:
                        // Nested operation decoding takes its own depth step, on top of the one
                        // taken for this message.
                        __result.Operation = formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldSyncOperation>().Deserialize(ref reader, options);
                        continue;
                    case 9:
                        __result.ChunkIndex = reader.ReadInt32();
                        continue;
                    case 10:
                        __result.ChunkCount = reader.ReadInt32();
                        continue;
                    case 11:
                        __result.TotalBytes = reader.ReadInt32();
                        continue;
                    case 12:
                        // Payload and Sha256 are copied into fresh arrays, or set to null for nil.
                        __result.Payload = reader.ReadBytes()?.ToArray();
                        continue;
                    case 13:
                        __result.Sha256 = reader.ReadBytes()?.ToArray();
                        continue;
                    case 14:
                        __result.WorldId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 15:
                        __result.ActivationProof = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 16:
                        __result.ControllerUserId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 17:
                        __result.SceneSwitch = formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldSceneSwitchPlan>().Deserialize(ref reader, options);
                        continue;
                    case 18:
                        // Participants come back as a string array from options.Resolver, or null
                        // for nil.
                        __result.Participants = formatterResolver.GetFormatterWithVerify<string[]>().Deserialize(ref reader, options);
                        continue;
                    case 19:
                        // A message shorter than 21 slots leaves ItemKindLevel and CanvasLevel as
                        // the constructor set them.
                        __result.ItemKindLevel = reader.ReadByte();
                        continue;
                    case 20:
                        __result.CanvasLevel = reader.ReadByte();
                        continue;
                    default:
                        reader.Skip();
                        continue;
                }
            }

            reader.Depth--;
            return __result;
        }
    }

    /// <summary>
    /// A 71-slot array that carries every kind of world change in one shape: kind, identifiers,
    /// geometry, color, asset references, settings flags, song analysis values, grouping,
    /// post-processing and a run of nullable view and avatar options at the end. Which slots matter
    /// for a given Kind is not decided here; all 71 are always written.
    /// </summary>
    internal sealed class WorldSyncOperationFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::PribeZa.WorldSyncOperation>
    {

        public void Serialize(ref MessagePackWriter writer, global::PribeZa.WorldSyncOperation value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

        var formatterResolver = options.Resolver;
        // Slots 0 to 50 mix strings, enums, a nested set and non-nullable primitives. Slots 51 to
        // 70 are all nullable types or strings, so each of them can travel as nil and come back as
        // null.
        writer.WriteArrayHeader(71);
        // Kind, MicLevelMeterPosition and ItemKind are enums from this resolver's table (keys 6, 4
        // and 3), each one byte.
        formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldSyncOperationKind>().Serialize(ref writer, value.Kind, options);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ObjectId, options);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.TargetUserId, options);
        // X, Y, Width and Height are doubles. The four color channels that follow are single
        // bytes, so ReadByte rejects anything above 255.
        writer.Write(value.X);
        writer.Write(value.Y);
        writer.Write(value.Width);
        writer.Write(value.Height);
        writer.Write(value.ColorA);
        writer.Write(value.ColorR);
        writer.Write(value.ColorG);
        writer.Write(value.ColorB);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.BackgroundId, options);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.AssetId, options);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.AssetSha256, options);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.AssetReference, options);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.DisplayName, options);
        // SourceWidth, SourceHeight and ZIndex are int32 values that cannot be nil.
        writer.Write(value.SourceWidth);
        writer.Write(value.SourceHeight);
        writer.Write(value.ZIndex);
        writer.Write(value.IsVisible);
        writer.Write(value.OutputWidth);
        writer.Write(value.OutputHeight);
        writer.Write(value.SyncFps);
        writer.Write(value.AvatarInitialHeight);
        writer.Write(value.OwnerCanMoveAllAvatars);
        writer.Write(value.MembersCanMoveAllAvatars);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.OriginalFileName, options);
        writer.Write(value.ShowMicLevelMeters);
        formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldMicLevelMeterPosition>().Serialize(ref writer, value.MicLevelMeterPosition, options);
        formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldItemKind>().Serialize(ref writer, value.ItemKind, options);
        // ConfigurationJson and RuntimeStateJson are carried as plain strings; this formatter does
        // not parse them.
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ConfigurationJson, options);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.RuntimeStateJson, options);
        writer.Write(value.ShowStatusOverlays);
        writer.Write(value.SongMood);
        writer.Write(value.SongBpm);
        writer.Write(value.SongBeatOffset);
        writer.Write(value.SongPlaybackSeconds);
        writer.Write(value.SongPlaying);
        // SongBands is a raw byte array in binary form.
        writer.Write(value.SongBands);
        writer.Write(value.SongBandsStart);
        writer.Write(value.IsLocked);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.OwnerItemId, options);
        writer.Write(value.IsBroadcastMode);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.AuthorUserId, options);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.GroupId, options);
        writer.Write(value.Hotkey);
        writer.Write(value.SortOrder);
        // PostProcessSet nests a whole set, including its settings and effect blocks, inside one
        // operation slot.
        formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldScenePostProcessSet>().Serialize(ref writer, value.PostProcessSet, options);
        // PostProcessOrder is a string array served by options.Resolver.
        formatterResolver.GetFormatterWithVerify<string[]>().Serialize(ref writer, value.PostProcessOrder, options);
        // ApplyAtUnixMilliseconds is an int64 millisecond timestamp, written directly.
        writer.Write(value.ApplyAtUnixMilliseconds);
        writer.Write(value.PostProcessBypass);
        // From here on, every slot uses a resolver formatter for a nullable type or a string, so
        // null values are preserved as nil.
        formatterResolver.GetFormatterWithVerify<double?>().Serialize(ref writer, value.Rotation, options);
        formatterResolver.GetFormatterWithVerify<byte?>().Serialize(ref writer, value.Flip, options);
        formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.AllowViewZoom, options);
        formatterResolver.GetFormatterWithVerify<byte?>().Serialize(ref writer, value.BackgroundViewMode, options);
        formatterResolver.GetFormatterWithVerify<double?>().Serialize(ref writer, value.BackgroundParallax, options);
        formatterResolver.GetFormatterWithVerify<double?>().Serialize(ref writer, value.BackgroundViewZoom, options);
        formatterResolver.GetFormatterWithVerify<double?>().Serialize(ref writer, value.ExtendedX, options);
        formatterResolver.GetFormatterWithVerify<double?>().Serialize(ref writer, value.ExtendedY, options);
        formatterResolver.GetFormatterWithVerify<double?>().Serialize(ref writer, value.WideX, options);
        formatterResolver.GetFormatterWithVerify<double?>().Serialize(ref writer, value.WideY, options);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.GrooveStyle, options);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.VoiceReaction, options);
        formatterResolver.GetFormatterWithVerify<int?>().Serialize(ref writer, value.GrooveAmount, options);
        formatterResolver.GetFormatterWithVerify<int?>().Serialize(ref writer, value.VoiceReactionAmount, options);
        formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.BlockAvatarMotion, options);
        formatterResolver.GetFormatterWithVerify<int?>().Serialize(ref writer, value.CanvasWidth, options);
        formatterResolver.GetFormatterWithVerify<int?>().Serialize(ref writer, value.CanvasHeight, options);
        formatterResolver.GetFormatterWithVerify<int?>().Serialize(ref writer, value.OutputShortSide, options);
        formatterResolver.GetFormatterWithVerify<bool?>().Serialize(ref writer, value.KeyboardWalk, options);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.YouTubeSettingsJson, options);
        }

        public global::PribeZa.WorldSyncOperation Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            // An operation array shorter than 71 leaves the later properties as the constructor
            // set them. A 51-slot array, for example, sets Kind through PostProcessBypass and none
            // of the nullable options.
            var length = reader.ReadArrayHeader();
            var __result = new global::PribeZa.WorldSyncOperation();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        // The kind enum is decoded through the resolver, just as it was written,
                        // so both directions go through WorldSyncOperationKindFormatter.
                        __result.Kind = formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldSyncOperationKind>().Deserialize(ref reader, options);
                        continue;
                    case 1:
                        __result.ObjectId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 2:
                        __result.TargetUserId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 3:
                        // Geometry slots are read as doubles.
                        __result.X = reader.ReadDouble();
                        continue;
                    case 4:
                        __result.Y = reader.ReadDouble();
                        continue;
                    case 5:
                        __result.Width = reader.ReadDouble();
                        continue;
                    case 6:
                        __result.Height = reader.ReadDouble();
                        continue;
                    case 7:
                        // Each color channel is a byte, and a value outside 0 to 255 throws.
                        __result.ColorA = reader.ReadByte();
                        continue;
                    case 8:
                        __result.ColorR = reader.ReadByte();
                        continue;
                    case 9:
                        __result.ColorG = reader.ReadByte();
                        continue;
                    case 10:
                        __result.ColorB = reader.ReadByte();
                        continue;
                    case 11:
                        __result.BackgroundId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 12:
                        __result.AssetId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 13:
                        __result.AssetSha256 = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 14:
                        __result.AssetReference = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 15:
                        __result.DisplayName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 16:
                        __result.SourceWidth = reader.ReadInt32();
                        continue;
                    case 17:
                        __result.SourceHeight = reader.ReadInt32();
                        continue;
                    case 18:
                        __result.ZIndex = reader.ReadInt32();
                        continue;
                    case 19:
                        __result.IsVisible = reader.ReadBoolean();
                        continue;
                    case 20:
                        __result.OutputWidth = reader.ReadInt32();
                        continue;
                    case 21:
                        __result.OutputHeight = reader.ReadInt32();
                        continue;
                    case 22:
                        __result.SyncFps = reader.ReadInt32();
                        continue;
                    case 23:
                        __result.AvatarInitialHeight = reader.ReadInt32();
                        continue;
                    case 24:
                        __result.OwnerCanMoveAllAvatars = reader.ReadBoolean();
                        continue;
                    case 25:
                        __result.MembersCanMoveAllAvatars = reader.ReadBoolean();
                        continue;
                    case 26:
                        __result.OriginalFileName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 27:
                        __result.ShowMicLevelMeters = reader.ReadBoolean();
                        continue;
                    case 28:
                        __result.MicLevelMeterPosition = formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldMicLevelMeterPosition>().Deserialize(ref reader, options);
                        continue;
                    case 29:
                        __result.ItemKind = formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldItemKind>().Deserialize(ref reader, options);
                        continue;
                    case 30:
                        __result.ConfigurationJson = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 31:
                        __result.RuntimeStateJson = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 32:
                        __result.ShowStatusOverlays = reader.ReadBoolean();
                        continue;
                    case 33:
                        __result.SongMood = reader.ReadByte();
                        continue;
                    case 34:
                        // SongBpm and SongBeatOffset are single-precision floats, while
                        // SongPlaybackSeconds and SongBandsStart are doubles.
                        __result.SongBpm = reader.ReadSingle();
                        continue;
                    case 35:
                        __result.SongBeatOffset = reader.ReadSingle();
                        continue;
                    case 36:
                        __result.SongPlaybackSeconds = reader.ReadDouble();
                        continue;
                    case 37:
                        __result.SongPlaying = reader.ReadBoolean();
                        continue;
                    case 38:
                        // SongBands comes back as a fresh array, or null for nil.
                        __result.SongBands = reader.ReadBytes()?.ToArray();
                        continue;
                    case 39:
                        __result.SongBandsStart = reader.ReadDouble();
                        continue;
                    case 40:
                        __result.IsLocked = reader.ReadBoolean();
                        continue;
                    case 41:
                        __result.OwnerItemId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 42:
                        __result.IsBroadcastMode = reader.ReadBoolean();
                        continue;
                    case 43:
                        __result.AuthorUserId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 44:
                        __result.GroupId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 45:
                        __result.Hotkey = reader.ReadInt32();
                        continue;
                    case 46:
                        __result.SortOrder = reader.ReadInt32();
                        continue;
                    case 47:
                        // The nested set takes its own depth steps for the set, its settings and
                        // each effect block.
                        __result.PostProcessSet = formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldScenePostProcessSet>().Deserialize(ref reader, options);
                        continue;
                    case 48:
                        __result.PostProcessOrder = formatterResolver.GetFormatterWithVerify<string[]>().Deserialize(ref reader, options);
                        continue;
                    case 49:
                        __result.ApplyAtUnixMilliseconds = reader.ReadInt64();
                        continue;
                    case 50:
                        __result.PostProcessBypass = reader.ReadBoolean();
                        continue;
                    case 51:
                        // Nullable slots read nil as null through the resolver's nullable
                        // formatters instead of throwing.
                        __result.Rotation = formatterResolver.GetFormatterWithVerify<double?>().Deserialize(ref reader, options);
                        continue;
                    case 52:
                        __result.Flip = formatterResolver.GetFormatterWithVerify<byte?>().Deserialize(ref reader, options);
                        continue;
                    case 53:
                        __result.AllowViewZoom = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                        continue;
                    case 54:
                        __result.BackgroundViewMode = formatterResolver.GetFormatterWithVerify<byte?>().Deserialize(ref reader, options);
                        continue;
                    case 55:
                        __result.BackgroundParallax = formatterResolver.GetFormatterWithVerify<double?>().Deserialize(ref reader, options);
                        continue;
                    case 56:
                        __result.BackgroundViewZoom = formatterResolver.GetFormatterWithVerify<double?>().Deserialize(ref reader, options);
                        continue;
                    case 57:
                        __result.ExtendedX = formatterResolver.GetFormatterWithVerify<double?>().Deserialize(ref reader, options);
                        continue;
                    case 58:
                        __result.ExtendedY = formatterResolver.GetFormatterWithVerify<double?>().Deserialize(ref reader, options);
                        continue;
                    case 59:
                        __result.WideX = formatterResolver.GetFormatterWithVerify<double?>().Deserialize(ref reader, options);
                        continue;
                    case 60:
                        __result.WideY = formatterResolver.GetFormatterWithVerify<double?>().Deserialize(ref reader, options);
                        continue;
                    case 61:
                        __result.GrooveStyle = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 62:
                        __result.VoiceReaction = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 63:
                        __result.GrooveAmount = formatterResolver.GetFormatterWithVerify<int?>().Deserialize(ref reader, options);
                        continue;
                    case 64:
                        __result.VoiceReactionAmount = formatterResolver.GetFormatterWithVerify<int?>().Deserialize(ref reader, options);
                        continue;
                    case 65:
                        __result.BlockAvatarMotion = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                        continue;
                    case 66:
                        __result.CanvasWidth = formatterResolver.GetFormatterWithVerify<int?>().Deserialize(ref reader, options);
                        continue;
                    case 67:
                        __result.CanvasHeight = formatterResolver.GetFormatterWithVerify<int?>().Deserialize(ref reader, options);
                        continue;
                    case 68:
                        __result.OutputShortSide = formatterResolver.GetFormatterWithVerify<int?>().Deserialize(ref reader, options);
                        continue;
                    case 69:
                        __result.KeyboardWalk = formatterResolver.GetFormatterWithVerify<bool?>().Deserialize(ref reader, options);
                        continue;
                    case 70:
                        // The last defined slot; anything past 70 goes to the default arm and is
                        // skipped.
                        __result.YouTubeSettingsJson = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    default:
                        reader.Skip();
                        continue;
                }
            }

            reader.Depth--;
            return __result;
        }
    }

    /// <summary>
    /// Twelve-slot array that holds a whole world's state as operations. Background, settings and
    /// song analysis are single operations; objects, avatars, items and groups are operation
    /// arrays. The post-processing library and a bypass flag follow them.
    /// </summary>
    internal sealed class WorldSyncSnapshotFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::PribeZa.WorldSyncSnapshot>
    {

        public void Serialize(ref MessagePackWriter writer, global::PribeZa.WorldSyncSnapshot value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

        var formatterResolver = options.Resolver;
        writer.WriteArrayHeader(12);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.WorldId, options);
        formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.WorldName, options);
        // Revision is an int64 written directly.
        writer.Write(value.Revision);
        // Single operations are written through WorldSyncOperationFormatter (key 25), or as nil
        // when null.
        formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldSyncOperation>().Serialize(ref writer, value.Background, options);
        // Operation arrays resolve to ArrayFormatter<WorldSyncOperation> (key 0), which writes nil
        // for null and otherwise each element as a 71-slot operation array.
        formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldSyncOperation[]>().Serialize(ref writer, value.Objects, options);
        formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldSyncOperation[]>().Serialize(ref writer, value.Avatars, options);
        formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldSyncOperation>().Serialize(ref writer, value.Settings, options);
        formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldSyncOperation[]>().Serialize(ref writer, value.Items, options);
        formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldSyncOperation>().Serialize(ref writer, value.SongAnalysis, options);
        formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldSyncOperation[]>().Serialize(ref writer, value.Groups, options);
        // The library brings in the list, set, settings and effect formatters beneath it.
        formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldScenePostProcessLibrary>().Serialize(ref writer, value.PostProcess, options);
        // PostProcessBypass is a plain bool in the last slot.
        writer.Write(value.PostProcessBypass);
        }

        public global::PribeZa.WorldSyncSnapshot Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            // Depth grows with every nested object formatter below, for example an operation, then
            // its PostProcessSet, that set's settings, then an effect block, so large nested
            // snapshots count against the options' limit.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __result = new global::PribeZa.WorldSyncSnapshot();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __result.WorldId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 1:
                        __result.WorldName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 2:
                        __result.Revision = reader.ReadInt64();
                        continue;
                    case 3:
                        __result.Background = formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldSyncOperation>().Deserialize(ref reader, options);
                        continue;
                    case 4:
                        // Each array element is decoded as a full operation, with its own depth
                        // step.
                        __result.Objects = formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldSyncOperation[]>().Deserialize(ref reader, options);
                        continue;
                    case 5:
                        __result.Avatars = formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldSyncOperation[]>().Deserialize(ref reader, options);
                        continue;
                    case 6:
                        __result.Settings = formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldSyncOperation>().Deserialize(ref reader, options);
                        continue;
                    case 7:
                        __result.Items = formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldSyncOperation[]>().Deserialize(ref reader, options);
                        continue;
                    case 8:
                        __result.SongAnalysis = formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldSyncOperation>().Deserialize(ref reader, options);
                        continue;
                    case 9:
                        __result.Groups = formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldSyncOperation[]>().Deserialize(ref reader, options);
                        continue;
                    case 10:
                        // A nil library comes back null.
                        __result.PostProcess = formatterResolver.GetFormatterWithVerify<global::PribeZa.WorldScenePostProcessLibrary>().Deserialize(ref reader, options);
                        continue;
                    case 11:
                        __result.PostProcessBypass = reader.ReadBoolean();
                        continue;
                    default:
                        reader.Skip();
                        continue;
                }
            }

            reader.Depth--;
            return __result;
        }
    }

    /// <summary>
    /// Writes the enum as its numeric value narrowed to one byte and reads it back the same way.
    /// There is no nil handling, since an enum is a value type and always has a value.
    /// </summary>
    internal sealed class WorldItemKindFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::PribeZa.WorldItemKind>
    {
        public void Serialize(ref MessagePackWriter writer, global::PribeZa.WorldItemKind value, global::MessagePack.MessagePackSerializerOptions options)
        {
            // Written as a MessagePack integer; the writer picks the smallest encoding that holds
            // the value.
            writer.Write((Byte)value);
        }

        public global::PribeZa.WorldItemKind Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            // Any byte value is accepted and cast, whether or not the enum names it. A stored
            // value above 255, or a nil, makes ReadByte throw.
            return (global::PribeZa.WorldItemKind)reader.ReadByte();
        }
    }

    /// <summary>
    /// One-byte enum formatter for WorldMicLevelMeterPosition, used by slot 28 of
    /// WorldSyncOperation.
    /// </summary>
    internal sealed class WorldMicLevelMeterPositionFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::PribeZa.WorldMicLevelMeterPosition>
    {
        public void Serialize(ref MessagePackWriter writer, global::PribeZa.WorldMicLevelMeterPosition value, global::MessagePack.MessagePackSerializerOptions options)
        {
            writer.Write((Byte)value);
        }

        public global::PribeZa.WorldMicLevelMeterPosition Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            // The cast does not check that the byte matches a named member.
            return (global::PribeZa.WorldMicLevelMeterPosition)reader.ReadByte();
        }
    }

    /// <summary>
    /// One-byte enum formatter for WorldSyncMessageType, used by slot 1 of WorldSyncMessage.
    /// </summary>
    internal sealed class WorldSyncMessageTypeFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::PribeZa.WorldSyncMessageType>
    {
        public void Serialize(ref MessagePackWriter writer, global::PribeZa.WorldSyncMessageType value, global::MessagePack.MessagePackSerializerOptions options)
        {
            writer.Write((Byte)value);
        }

        public global::PribeZa.WorldSyncMessageType Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            // An out-of-range integer makes ReadByte throw before the cast is reached.
            return (global::PribeZa.WorldSyncMessageType)reader.ReadByte();
        }
    }

    /// <summary>
    /// One-byte enum formatter for WorldSyncOperationKind, used by slot 0 of WorldSyncOperation.
    /// </summary>
    internal sealed class WorldSyncOperationKindFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::PribeZa.WorldSyncOperationKind>
    {
        public void Serialize(ref MessagePackWriter writer, global::PribeZa.WorldSyncOperationKind value, global::MessagePack.MessagePackSerializerOptions options)
        {
            writer.Write((Byte)value);
        }

        public global::PribeZa.WorldSyncOperationKind Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            // Unnamed byte values are passed through as they are.
            return (global::PribeZa.WorldSyncOperationKind)reader.ReadByte();
        }
    }

    /// <summary>
    /// One-byte enum formatter for WorldVisualTransition, used by slot 3 of WorldSceneSwitchPlan.
    /// </summary>
    internal sealed class WorldVisualTransitionFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::PribeZa.WorldVisualTransition>
    {
        public void Serialize(ref MessagePackWriter writer, global::PribeZa.WorldVisualTransition value, global::MessagePack.MessagePackSerializerOptions options)
        {
            writer.Write((Byte)value);
        }

        public global::PribeZa.WorldVisualTransition Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            // Like the other enum formatters, this reads one unsigned byte and casts it.
            return (global::PribeZa.WorldVisualTransition)reader.ReadByte();
        }
    }
}

#pragma warning restore 168
#pragma warning restore 414
#pragma warning restore 618
#pragma warning restore 612
