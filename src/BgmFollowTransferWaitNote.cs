/*
 * Records why a transfer wait began, and lets a later retry reason be matched against it while
 * time remains.
 */
using System;

namespace PribeZa;

// 転送待ちに入った理由の記録。
internal struct BgmFollowTransferWaitNote
{
	public string? Reason; // 待ちに入ったときの理由
	public string? AskBlocker; // 要求を止めていた原因
	public string? Error; // 諦めたときのエラー

	// 要求せずに待ちに入ったときに記録する。
	public void NoteNotAsked(string reason, string askBlocker)
	{
		Reason = reason;
		AskBlocker = askBlocker;
		Error = null;
	}

	// 諦めたときはエラーを理由として記録する。
	public void NoteGaveUp(string error)
	{
		Reason = error;
		AskBlocker = null;
		Error = error;
	}

	/// <summary>
	/// A match needs time left and an exact ordinal match. After NoteGaveUp, the error itself is
	/// the reason to match.
	/// </summary>
	public readonly bool Matches(string? retryReason, long remainingMs)
		=> remainingMs > 0 && Reason is not null
			&& string.Equals(Reason, retryReason, StringComparison.Ordinal);
}
