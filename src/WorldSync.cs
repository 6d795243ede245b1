/*
 * Enumerations for world sync and related world features: SNS actions, starter templates, song
 * moods, the byte tag of each sync message and the byte kind of each synced operation. Both sync
 * enums start at 1, so a zeroed byte matches no member and is never mistaken for a real message or
 * operation. Operation kinds also include alias names that share earlier values, and kinds 34 to
 * 39 placed after them.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PribeZa;

internal enum WorldSnsAction
{
	EnterWorld = 0,
	CreateWorld = 1,
	UploadImage = 2,
	Broadcast = 3,
}

/// <summary>
/// Public, with implicit values 0 to 3 in declaration order; Blank is the default.
/// </summary>
public enum WorldStarterTemplateKind
{
	Blank,
	Solo,
	Collaboration,
	Practice,
}

internal enum WorldSongMood : byte
{
	Unknown = 0,
	Ballad = 1,
	Mellow = 2,
	Pop = 3,
	Drive = 4,
	Intense = 5,
}

/// <summary>
/// Casting any byte to this type succeeds, so a received 0 or 26 becomes an unnamed value, not an
/// error.
/// </summary>
internal enum WorldSyncMessageType : byte
{
	SessionAnnounce = 1,
	SnapshotRequest = 2,
	SnapshotBegin = 3,
	SnapshotChunk = 4,
	SnapshotEnd = 5,
	PreviewTransform = 6,
	EditProposal = 7,
	CommitOperation = 8,
	Ack = 9,
	Nack = 10,
	SessionClosed = 11,
	WorldActivationRequest = 12,
	WorldActivationCommit = 13,
	SessionDiscoveryRequest = 14,
	SceneSwitchPrepare = 15,
	SceneSwitchReady = 16,
	SceneSwitchCommit = 17,
	OpenWindowRequest = 18,
	Fragment = 19,
	ParticipantHello = 20,
	ParticipantBye = 21,
	ControllerHandoff = 22,
	ControllerReclaim = 23,
	ControllerTakeoverRequest = 24,
	ControllerTakeoverVote = 25,
}

internal enum WorldSyncOperationKind : byte
{
	BackgroundSet = 1,
	ObjectAdd = 2,
	ObjectTransform = 3,
	ObjectRemove = 4,
	ObjectZOrder = 5,
	AvatarTransform = 6,
	WorldRename = 7,
	ObjectVisibility = 8,
	SettingsSet = 9,
	ItemAdd = 10,
	ItemTransform = 11,
	ItemRemove = 12,
	ItemZOrder = 13,
	ItemConfigure = 14,
	ItemRuntime = 15,
	ItemVisibility = 16,
	ItemGameInput = 17,
	SongAnalysis = 18,
	AvatarGroove = 19,
	AvatarVisibility = 20,
	ObjectLock = 21,
	ItemLock = 22,
	GroupConfigure = 23,
	GroupRemove = 24,
	ObjectGroup = 25,
	ItemGroup = 26,
	GroupVisibility = 27,
	ScenePostProcessUpsert = 28,
	ScenePostProcessRemove = 29,
	ScenePostProcessReorder = 30,
	ScenePostProcessActivate = 31,
	ScenePostProcessBypass = 32,
	MouseCursor = 33,
	// Names some files use for the kinds above.
	ObjectMove = ObjectTransform,
	ObjectResize = ObjectTransform,
	ItemMove = ItemTransform,
	ItemResize = ItemTransform,
	ItemDelete = ItemRemove,
	ItemInput = ItemGameInput,
	ItemButton = ItemGameInput,
	GroupDelete = GroupRemove,
	// Kinds that are checked for but not sent by this version.
	ObjectRename = 34,
	ObjectHotkey = 35,
	BackgroundMove = 36,
	BackgroundVisibility = 37,
	AvatarSkinSet = 38,
	AvatarActionSet = 39,
}
