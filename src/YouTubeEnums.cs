/*
 * Enumerations for YouTube live chat display and feed handling: audience, message kind, layout,
 * role flags, view, commenter display mode, feed status, failure reason and source kind. All are
 * byte-backed with explicit values.
 */
namespace PribeZa;

internal enum YouTubeChatAudience : byte
{
	All = 0,
	MembersAndModerators = 1,
	ModeratorsAndOwner = 2,
}

internal enum YouTubeChatKind : byte
{
	Text = 0,
	SuperChat = 1,
	SuperSticker = 2,
	Membership = 3,
	Gift = 4,
}

internal enum YouTubeChatLayout : byte
{
	Inline = 0,
	NameAbove = 1,
}

/// <summary>
/// Roles combine: an owner who is also verified is 9 (1 | 8).
/// </summary>
[System.Flags]
internal enum YouTubeChatRoles : byte
{
	None = 0,
	Owner = 1,
	Moderator = 2,
	Member = 4,
	Verified = 8,
}

internal enum YouTubeChatView : byte
{
	Top = 0,
	All = 1,
}

internal enum YouTubeCommentersMode : byte
{
	List = 0,
	Credits = 1,
	Fit = 2,
	/// <summary>
	/// Tile shares value 0 with List, so the two are equal once stored, and ToString may return
	/// either name.
	/// </summary>
	Tile = List,
}

internal enum YouTubeFeedStatus : byte
{
	Starting = 0,
	Live = 1,
	NotLive = 2,
	NoChat = 3,
	Ended = 4,
	Error = 5,
	Disabled = 6,
	Invalid = 7,
	Empty = 8,
}

internal enum YouTubeLiveFailure : byte
{
	None = 0,
	Http = 1,
	Timeout = 2,
	NoInitialData = 3,
	NoChatRenderer = 4,
	NoContinuation = 5,
	BadJson = 6,
	NoVideoInfo = 7,
	NoChannelInfo = 8,
	Disabled = 9,
}

internal enum YouTubeSourceKind : byte
{
	None = 0,
	Video = 1,
	Handle = 2,
	Channel = 3,
}
