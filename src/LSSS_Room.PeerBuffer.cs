/*
 * Handles both sides of a peer buffer request sent over the binary side channel. As sender it
 * sends a request, repeats it until a reply comes or it gives up, and can withdraw it. As receiver
 * it decides on an incoming request by policy or through the user's answer in a consent tip,
 * applies an accepted request to the session's mixer settings, and repeats its answer. Sender
 * state is keyed by member name in peerBufferSenders and receiver state in peerBufferReceived, and
 * replies and withdrawals count only when their RequestId matches. Repeated sends happen only when
 * PeerBufferRequestTick runs; the other methods send just what is due at that moment.
 */
using Microsoft.UI.Xaml.Controls;

namespace PribeZa;

// Peer buffer requests: asking a member to hold more receive buffer for our audio, and answering
// such requests. The page holds the state (peerBufferSenders, peerBufferReceived, the tip queue);
// this part sends and answers the packets, applies accepted requests to the session, and shows the
// consent tip.
public sealed partial class LSSS_Room
{
    /// <summary>
    /// Worked example with these values: a request first sent at t=0 that never gets a reply is
    /// sent again at t≥1000, 2000, 3000 and 4000 ms. At t≥5000 ms it turns Unreachable instead of
    /// being sent a sixth time.
    /// </summary>
    private const int PeerBufferResendMs = 1000;      // a request or reply is repeated at this interval
    private const int PeerBufferRequestSends = 5;     // a request gives up (Unreachable) after this many sends
    private const int PeerBufferReplySends = 3;

    /// <summary>
    /// Returns null when no request to this member is recorded, including after it was withdrawn,
    /// or after the member left or the states were reset.
    /// </summary>
    internal PeerBufferSenderState? GetPeerBufferSenderState(string peerName) =>
        peerBufferSenders.TryGetValue(peerName, out var state) ? state : null;

    /// <summary>One line on where our request to the peer stands; empty when there is none.</summary>
    internal static string DescribePeerBufferSenderState(PeerBufferSenderState? state) => state?.Status switch
    {
        null or PeerBufferSenderStatus.None => "",
        PeerBufferSenderStatus.Unsupported => "相手のアプリが依頼に対応していません",
        PeerBufferSenderStatus.Sending => "依頼を送っています…",
        PeerBufferSenderStatus.AwaitingConsent => "相手の承認を待っています",
        PeerBufferSenderStatus.Applied => $"相手が受け入れました（{state.AppliedMs:F0} ms）"
            + ((state.Info & PeerBufferReplyInfo.FloorClamped) != 0 ? "・最小値に合わせました" : ""),
        PeerBufferSenderStatus.Declined => "相手が断りました",
        PeerBufferSenderStatus.Rejected => "相手の設定で受け付けられませんでした",
        PeerBufferSenderStatus.Unreachable => "相手から返事がありません",
        PeerBufferSenderStatus.Reverted => "相手が元に戻しました",
        PeerBufferSenderStatus.Withdrawing => "依頼を取り消しています…",
        _ => "",
    };

    /// <summary>Sends a request to the member; false when the member is not connected.</summary>
    internal bool SendPeerBufferRequest(string peerName, double maxBufferMs, bool autoTune, double allowedUnderrunPerSec)
    {
        var conn = FindPeerConnection(peerName);
        if (conn == null) return false;
        // A new state replaces any earlier one for this member, so replies that still carry the
        // old RequestId no longer match and are ignored.
        var state = new PeerBufferSenderState { PeerName = peerName };
        peerBufferSenders[peerName] = state;
        if (!conn.SupportsPeerBufferRequest)
        {
            // No packet is sent. The state keeps RequestId 0, so WithdrawPeerBufferRequest just
            // removes it.
            state.Status = PeerBufferSenderStatus.Unsupported;
            return true;
        }
        // The id moves on for every request and skips 0, because RequestId 0 means there is no
        // request (WithdrawPeerBufferRequest checks for it).
        if (++nextPeerBufferRequestId == 0) nextPeerBufferRequestId = 1;
        state.RequestId = nextPeerBufferRequestId;
        // The values are clamped into the payload's allowed ranges, so a negative maximum buffer
        // is sent as 0 and anything over MaxBufferMsLimit is sent as that limit.
        state.Payload = new PeerBufferRequestPayload(state.RequestId, autoTune, false,
            Math.Clamp(maxBufferMs, 0, PeerBufferRequestPayload.MaxBufferMsLimit),
            Math.Clamp(allowedUnderrunPerSec, 0, PeerBufferRequestPayload.MaxAllowedUnderrunPerSec));
        state.Status = PeerBufferSenderStatus.Sending;
        long now = Environment.TickCount64;
        state.FirstSentTick = now;
        state.LastSentTick = now;
        SendPeerBufferPacket(conn, AudioPacketType.PeerBufferRequest, state.Payload.Encode());
        return true;
    }

    /// <summary>Withdraws our request to the member; false when there is nothing to withdraw.</summary>
    internal bool WithdrawPeerBufferRequest(string peerName)
    {
        if (!peerBufferSenders.TryGetValue(peerName, out var state)) return false;
        // There is nothing to take back on the peer's side, so the state is dropped at once and no
        // packet is sent.
        if (state.RequestId == 0 || state.Status is PeerBufferSenderStatus.Unsupported or PeerBufferSenderStatus.None)
        {
            peerBufferSenders.Remove(peerName);
            return true;
        }
        // The withdrawal keeps the original RequestId, so the receiver can match it to the request
        // it holds.
        state.Payload = state.Payload with { Withdraw = true };
        state.Status = PeerBufferSenderStatus.Withdrawing;
        // Setting LastSentTick to 0 makes the tick below send straight away. The post-decrement in
        // PeerBufferRequestTick then sends at counts 3, 2 and 1 and removes the state when it
        // reaches 0, unless a Withdrawn reply removes it first.
        state.WithdrawSendsLeft = 3;
        state.LastSentTick = 0;
        PeerBufferRequestTick();
        return true;
    }

    /// <summary>Takes back a request we accepted from the requester and tells them.</summary>
    internal bool RevertAcceptedPeerBufferRequest(string requester)
    {
        // Returns false both when nothing was accepted from this requester and when the stored
        // entry is null.
        if (!session.AcceptedPeerBufferRequests.TryGet(requester, out var accepted) || accepted == null) return false;
        session.AcceptedPeerBufferRequests.Remove(requester);
        // The mixer settings are applied again after the removal so that the audio no longer uses
        // the accepted buffer.
        session.ApplyAudioMixerSettings(appSetting);
        var st = peerBufferReceived.TryGetValue(requester, out var known) ? known : null;
        // If no receiver state is left, one is made with the accepted RequestId, so the
        // requester's sender state still matches the Reverted reply.
        if (st == null)
        {
            st = new PeerBufferReceivedState { RequesterName = requester, RequestId = accepted.RequestId };
            peerBufferReceived[requester] = st;
        }
        st.Status = PeerBufferReplyStatus.Reverted;
        st.RepliesLeft = PeerBufferReplySends;
        // LastReplyTick 0 skips the 1000 ms wait, so the first Reverted reply goes out in the call
        // below.
        st.LastReplyTick = 0;
        SendPendingPeerBufferReplies(Environment.TickCount64);
        return true;
    }

    private void OnPeerBufferRequestReceived(ConnectionInfo conn, PeerBufferRequestPayload req)
    {
        string requester = conn.UserName;
        peerBufferReceived.TryGetValue(requester, out var st);
        // A withdrawal for an unknown or older request is ignored and gets no reply; the sender
        // keeps sending it until its three sends run out and then drops its own state.
        if (req.Withdraw)
        {
            if (st == null || st.RequestId != req.RequestId) return;
            ClosePeerBufferTipIfFor(requester);
            // The mixer settings are applied again only if the request had been accepted and its
            // session entry was really removed.
            if (st.Status == PeerBufferReplyStatus.Accepted && session.AcceptedPeerBufferRequests.Remove(requester))
                session.ApplyAudioMixerSettings(appSetting);
            st.Status = PeerBufferReplyStatus.Withdrawn;
            st.RepliesLeft = PeerBufferReplySends;
            st.LastReplyTick = 0;
            SendPendingPeerBufferReplies(Environment.TickCount64);
            ShowNextPeerBufferTipIfIdle();
            return;
        }
        // A resent request gets the same answer again (Pending while the tip waits for the user).
        if (st != null && st.RequestId == req.RequestId)
        {
            // The repeated answer is still subject to the 1000 ms spacing in
            // SendPendingPeerBufferReplies: if the last answer went out less than a second ago,
            // this one waits for a later tick.
            st.RepliesLeft = Math.Max(st.RepliesLeft, 1);
            SendPendingPeerBufferReplies(Environment.TickCount64);
            return;
        }
        st = new PeerBufferReceivedState
        {
            RequesterName = requester,
            RequestId = req.RequestId,
            Payload = req,
            ReceivedTick = Environment.TickCount64,
        };
        peerBufferReceived[requester] = st;
        var s = appSetting.sessionSetting;
        // These two facts decide, together with the user's settings and this session's auto-accept
        // list, whether PeerBufferRequestPolicy accepts the request at once, rejects it, or leaves
        // it Pending for the consent tip.
        bool requesterIsReference = resolvedSyncKind == SyncReferenceKind.Peer
            && string.Equals(resolvedSyncPeerName, requester, StringComparison.Ordinal);
        bool requesterIsOwner = Members.Any(m => !m.IsSelf && m.IsRoomOwner && m.Name == requester);
        st.Status = PeerBufferRequestPolicy.DecideInitial(s.peerBufferRequestPolicy,
            peerBufferSessionAutoAccept.Contains(requester),
            s.peerBufferRequestAutoAcceptFromSyncReference, requesterIsReference,
            s.peerBufferRequestAutoAcceptFromOwner, requesterIsOwner);
        if (st.Status == PeerBufferReplyStatus.Accepted)
        {
            // ApplyAcceptedPeerBufferRequest sets its own reply count and sends the first reply,
            // so this path leaves out the reply setup below.
            ApplyAcceptedPeerBufferRequest(requester, st);
            return;
        }
        if (st.Status == PeerBufferReplyStatus.Pending)
        {
            // A requester goes into the queue only once, however often their request is sent
            // again.
            if (!peerBufferTipQueue.Contains(requester)) peerBufferTipQueue.Enqueue(requester);
            ShowNextPeerBufferTipIfIdle();
        }
        // A Pending answer is sent once, which moves the sender to AwaitingConsent; final answers
        // such as Declined or RejectedByPolicy are sent three times.
        st.RepliesLeft = st.Status == PeerBufferReplyStatus.Pending ? 1 : PeerBufferReplySends;
        SendPendingPeerBufferReplies(Environment.TickCount64);
    }

    private void OnPeerBufferReplyReceived(ConnectionInfo conn, PeerBufferReplyPayload rep)
    {
        // A reply counts only if it comes from a member we have a request to and carries that
        // request's RequestId; stale replies are dropped here.
        if (!peerBufferSenders.TryGetValue(conn.UserName, out var state) || state.RequestId != rep.RequestId) return;
        state.LastReplyTick = Environment.TickCount64;
        // While withdrawing, only a Withdrawn reply matters and it ends the state; a late Accepted
        // or Pending reply for the same id is ignored.
        if (state.Status == PeerBufferSenderStatus.Withdrawing)
        {
            if (rep.Status == PeerBufferReplyStatus.Withdrawn) peerBufferSenders.Remove(conn.UserName);
            return;
        }
        // Info is copied before the status changes so the Applied line can show the floor-clamp
        // note; a reply status not listed below leaves the status as it was.
        state.Info = rep.Info;
        switch (rep.Status)
        {
            case PeerBufferReplyStatus.Pending: state.Status = PeerBufferSenderStatus.AwaitingConsent; break;
            case PeerBufferReplyStatus.Accepted: state.Status = PeerBufferSenderStatus.Applied; state.AppliedMs = rep.AppliedMs; break;
            case PeerBufferReplyStatus.Declined: state.Status = PeerBufferSenderStatus.Declined; break;
            case PeerBufferReplyStatus.RejectedByPolicy: state.Status = PeerBufferSenderStatus.Rejected; break;
            case PeerBufferReplyStatus.Reverted: state.Status = PeerBufferSenderStatus.Reverted; break;
            case PeerBufferReplyStatus.Withdrawn: peerBufferSenders.Remove(conn.UserName); break;
        }
    }

    /// <summary>A member left: our request to them and theirs to us end.</summary>
    private void OnPeerLeftForBufferRequests(string name)
    {
        peerBufferSenders.Remove(name);
        peerBufferReceived.Remove(name);
        ClosePeerBufferTipIfFor(name);
        // If the member had a request accepted by us, the mixer settings are applied again without
        // it.
        if (session.AcceptedPeerBufferRequests.Remove(name)) session.ApplyAudioMixerSettings(appSetting);
        ShowNextPeerBufferTipIfIdle();
    }

    private void ResetPeerBufferRequestStates()
    {
        // Clears the state on both sides, the tip queue, the auto-accept list for this session and
        // the session's accepted requests in one go.
        peerBufferSenders.Clear();
        peerBufferReceived.Clear();
        peerBufferTipQueue.Clear();
        peerBufferSessionAutoAccept.Clear();
        peerBufferTipRequester = null;
        session.AcceptedPeerBufferRequests.Clear();
    }

    private void ApplyAcceptedPeerBufferRequest(string requester, PeerBufferReceivedState st)
    {
        int rate = AudioMixer.SampleRate;
        // The applied frame count is resolved from the requested maximum in ms, the mixer sample
        // rate and the first value of the monitor ASIO buffer tuple; floorClamped reports whether
        // the result was held at a minimum.
        var (appliedFrames, floorClamped) = PeerBufferRequestPolicy.ResolveAppliedFrames(
            st.Payload.MaxBufferMs, rate, GetMonitorAsioBuffer().Item1);
        session.AcceptedPeerBufferRequests.Set(new AcceptedPeerBufferRequest
        {
            RequesterName = requester,
            RequestId = st.RequestId,
            MaxBufferMs = st.Payload.MaxBufferMs,
            AutoTune = st.Payload.AutoTune,
            AllowedUnderrunPerSec = (float)st.Payload.AllowedUnderrunPerSec,
            AppliedFrames = appliedFrames,
            FloorClamped = floorClamped,
            AcceptedAtUtc = DateTime.UtcNow,
        });
        // The mixer settings are applied before the Accepted reply goes out, so the requester is
        // told only after the change is in place.
        session.ApplyAudioMixerSettings(appSetting);
        st.Status = PeerBufferReplyStatus.Accepted;
        st.RepliesLeft = PeerBufferReplySends;
        st.LastReplyTick = 0;
        SendPendingPeerBufferReplies(Environment.TickCount64);
    }

    /// <summary>Sends each answer still due, at most once per resend interval.</summary>
    private void SendPendingPeerBufferReplies(long nowTick)
    {
        int rate = AudioMixer.SampleRate;
        foreach (var st in peerBufferReceived.Values)
        {
            // An answer is sent only if some sends remain and at least 1000 ms have passed since
            // the last one; LastReplyTick 0 always passes.
            if (st.RepliesLeft <= 0 || nowTick - st.LastReplyTick < PeerBufferResendMs) continue;
            var conn = FindPeerConnection(st.RequesterName);
            // When the requester is no longer connected, no more answers are sent to them, but
            // their receiver state is kept.
            if (conn == null) { st.RepliesLeft = 0; continue; }
            double appliedMs = 0;
            var info = PeerBufferReplyInfo.None;
            // Only an Accepted answer carries the applied ms and flags; every other status is sent
            // with 0 ms and no flags.
            if (st.Status == PeerBufferReplyStatus.Accepted
                && session.AcceptedPeerBufferRequests.TryGet(st.RequesterName, out var accepted) && accepted != null)
            {
                appliedMs = accepted.AppliedMs(rate);
                if (accepted.FloorClamped) info |= PeerBufferReplyInfo.FloorClamped;
                if (accepted.AlignBound) info |= PeerBufferReplyInfo.AlignBound;
                if (accepted.AutoTune) info |= PeerBufferReplyInfo.AutoTuneActive;
            }
            var reply = new PeerBufferReplyPayload(st.RequestId, st.Status, appliedMs, info);
            SendPeerBufferPacket(conn, AudioPacketType.PeerBufferReply, reply.Encode());
            st.RepliesLeft--;
            st.LastReplyTick = nowTick;
        }
    }

    /// <summary>Shows the consent tip for the next pending request when no tip is showing.</summary>
    private void ShowNextPeerBufferTipIfIdle()
    {
        // Only one consent tip shows at a time, and nothing shows when the tip control is not
        // there.
        if (peerBufferTipRequester != null || PeerBufferRequestTip == null) return;
        while (peerBufferTipQueue.Count > 0)
        {
            string requester = peerBufferTipQueue.Dequeue();
            // Queued requesters are dropped if their request is no longer Pending, for example
            // because it was withdrawn or the member left.
            if (!peerBufferReceived.TryGetValue(requester, out var st) || st.Status != PeerBufferReplyStatus.Pending) continue;
            peerBufferTipRequester = requester;
            PeerBufferTipBodyText.Text = $"{requester} さんが、あなたの受信バッファを最大 {st.Payload.MaxBufferMs:F0} ms まで増やすよう依頼しています。";
            PeerBufferTipNudgeText.Text = "受け入れると、その人の音は少し遅れて届く代わりに途切れにくくなります。";
            // The auto-accept box starts unchecked for each new tip.
            PeerBufferTipAutoAcceptCheck.IsChecked = false;
            PeerBufferRequestTip.IsOpen = true;
            return;
        }
    }

    private void ClosePeerBufferTipIfFor(string requester)
    {
        if (!string.Equals(peerBufferTipRequester, requester, StringComparison.Ordinal)) return;
        // The requester is cleared before the tip closes, so the Closed handler finds null and
        // does not send a decline for a tip closed here.
        peerBufferTipRequester = null;
        if (PeerBufferRequestTip != null) PeerBufferRequestTip.IsOpen = false;
    }

    private void PeerBufferRequestTip_ActionButtonClick(TeachingTip sender, object args)
    {
        // The requester is read from the field because the tip shows one request at a time; with
        // no requester set, the click does nothing.
        string? requester = peerBufferTipRequester;
        if (requester == null) return;
        McpRespondPeerBufferRequest(requester, true, PeerBufferTipAutoAcceptCheck.IsChecked == true);
    }

    // Closing the tip any other way than accepting declines the request.
    private void PeerBufferRequestTip_Closed(TeachingTip sender, TeachingTipClosedEventArgs args)
    {
        // Reaches McpRespondPeerBufferRequest with a decline only if peerBufferTipRequester is
        // still set when the tip closes.
        string? requester = peerBufferTipRequester;
        if (requester == null) return;
        McpRespondPeerBufferRequest(requester, false, false);
    }

    /// <summary>Resends requests and withdrawals, gives up on silent members, and sends answers due.</summary>
    private void PeerBufferRequestTick()
    {
        long now = Environment.TickCount64;
        // ToList takes a copy because the loop removes entries from peerBufferSenders, and
        // changing a Dictionary while iterating over it throws.
        foreach (var state in peerBufferSenders.Values.ToList())
        {
            // AwaitingConsent and the final statuses are not sent again; only requests still
            // unanswered and withdrawals are.
            if (state.Status is not (PeerBufferSenderStatus.Sending or PeerBufferSenderStatus.Withdrawing)) continue;
            if (now - state.LastSentTick < PeerBufferResendMs) continue;
            var conn = FindPeerConnection(state.PeerName);
            if (conn == null) { peerBufferSenders.Remove(state.PeerName); continue; }
            if (state.Status == PeerBufferSenderStatus.Withdrawing)
            {
                // Post-decrement: a count of 3 allows three more sends, and the state is removed
                // on the fourth due tick, when the count reads 0.
                if (state.WithdrawSendsLeft-- <= 0) { peerBufferSenders.Remove(state.PeerName); continue; }
            }
            else if (now - state.FirstSentTick >= PeerBufferResendMs * (long)PeerBufferRequestSends)
            {
                // The Unreachable state is kept, not removed, so DescribePeerBufferSenderState can
                // show that the member did not answer.
                state.Status = PeerBufferSenderStatus.Unreachable;
                continue;
            }
            SendPeerBufferPacket(conn, AudioPacketType.PeerBufferRequest, state.Payload.Encode());
            state.LastSentTick = now;
        }
        SendPendingPeerBufferReplies(now);
    }

    /// <summary>The buffer figures of a member card, marked while a request to or from the member is in force.</summary>
    private void UpdatePeerBufferCardState(RoomMemberViewModel member, double txMs, double rxMs)
    {
        var sent = GetPeerBufferSenderState(member.Name);
        // The send side is marked while our request to this member is live or applied; the receive
        // side is marked while we hold an accepted request from them.
        bool txActive = sent != null && (sent.IsLive || sent.IsApplied);
        bool rxActive = session.AcceptedPeerBufferRequests.TryGet(member.Name, out var accepted) && accepted != null;
        member.SetTxRequestActive(txActive);
        member.SetRxRequestActive(rxActive);
        member.TxBufferMsText = PeerBufferRequestPolicy.FormatValueText(txMs, txActive);
        member.RxBufferMsText = PeerBufferRequestPolicy.FormatValueText(rxMs, rxActive);
        int rate = AudioMixer.SampleRate;
        // A member with no own buffer override counts as 0 frames.
        int ownFrames = appSetting.sessionSetting.GetPeerBufferOverrideSamples(member.Name) ?? 0;
        member.SetRemoteRequest(rxActive, accepted?.AppliedFrames ?? 0, ownFrames, rate);
    }

    private ConnectionInfo? FindPeerConnection(string name)
    {
        // Returns the first connection that is not our own and whose user name matches exactly
        // (ordinal, case-sensitive), or null if there is none.
        foreach (var c in client.GetConnections())
            if (!c.IsMe && string.Equals(c.UserName, name, StringComparison.Ordinal)) return c;
        return null;
    }

    // Same framing as the other side-channel packets: a 97 byte, then the MessagePack packet.
    private void SendPeerBufferPacket(ConnectionInfo conn, AudioPacketType type, byte[] payload)
    {
        // The type byte goes into the packet's first field; the two zero fields are not used by
        // these packets.
        var packet = new AudioPacket((byte)type, payload, 0, 0, AudioPacket.NowUs);
        byte[] frame = MessagePack.MessagePackSerializer.Serialize(packet);
        // One extra byte is reserved for the prefix, so a 40-byte serialized packet goes out as 41
        // bytes with 97 in byte 0.
        byte[] outbound = new byte[frame.Length + 1];
        outbound[0] = 97;
        Array.Copy(frame, 0, outbound, 1, frame.Length);
        client.EnqueueSendBinary(conn, outbound);
    }
}
