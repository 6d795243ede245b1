/*
 * Builds and refreshes a network graph for the sync session, with the local user at the centre,
 * one node per other member, optional microphone-delay nodes, and edges labelled with one-way
 * latency in ms. UpdateNetworkView first marks every node and edge in networkNodes and
 * networkEdges as not alive. It then revives or creates the ones still present through
 * EnsureNetworkNode and SetNetworkEdge, which both set Alive, and finally calls
 * SweepDeadNetworkVisuals, RunNetworkLayout and RenderNetworkGraph in that order. The reusable
 * buffers networkPeerBuffer, meshSnapshotBuffer and meshPairBuffer are shared state, and FindPeer
 * and UpdateNetworkNodeValues read networkPeerBuffer, so they must run after it is filled. Canvas
 * elements are added once per node or edge and afterwards only their properties change.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Input;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using NAudio.Wave;
using Brushes = Microsoft.UI.Xaml.Media.SolidColorBrush;
using FontFamily = Microsoft.UI.Xaml.Media.FontFamily;
using Application = Microsoft.UI.Xaml.Application;
using Brush = Microsoft.UI.Xaml.Media.Brush;
using Button = Microsoft.UI.Xaml.Controls.Button;
using Colors = Microsoft.UI.Colors;
using HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using Orientation = Microsoft.UI.Xaml.Controls.Orientation;
using RectangleStroke = Microsoft.UI.Xaml.Shapes.Rectangle;
using HorizontalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility;
using VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment;
using Color = Windows.UI.Color;
using TextBox = Microsoft.UI.Xaml.Controls.TextBox;

namespace PribeZa;

public sealed partial class LSSS_SyncMonitor : Window
{
    // ───────── ネットワーク グラフ ─────────
    private void UpdateNetworkView(
        SessionManager session, RabbitHoleClient? client, AppSetting appSetting)
    {
        var setting = appSetting.sessionSetting;
        var me = client?.GetMyConnection();
        // The display name falls back to "自分" when the connection has no name, and this same
        // string is later compared with the names in mesh pairs to skip edges that involve the
        // local user.
        var selfName = string.IsNullOrWhiteSpace(me?.UserName) ? "自分" : me!.UserName;
        // Every measurement age in this refresh is taken against this single TickCount64 reading,
        // so all edges are judged by the same clock.
        long now = Environment.TickCount64;

        // いったん全部「今回まだ無い」扱いにして、計算したものだけ生かす (退室したメンバーのノードを消す)
        foreach (var node in networkNodes.Values) node.Alive = false;
        // Anything not set again below keeps Alive false and is left for SweepDeadNetworkVisuals.
        foreach (var edge in networkEdges.Values) edge.Alive = false;

        // The self node is seeded at the origin, and when there is no connection its user id falls
        // back to the auth store.
        var selfNode = EnsureNetworkNode(SelfNodeId, selfName, isMic: false, isSelf: true, 0, 0, avatarUrl: me?.Avatar ?? "", userId: me?.UserId ?? session.AuthStore.UserId);
        selfNode.Pinned = true; // 自分はレイアウトの動きに加わらずいつも真ん中

        // The checkbox is read once so that the self mic node and every peer mic node follow the
        // same setting within one refresh; the self mic node is hinted straight up at -π/2.
        bool showMic = NetworkShowMicCheck.IsChecked == true;
        if (showMic)
            AddMicNode(SelfNodeId, Math.Max(0, setting.micOffsetMs), -Math.PI / 2);

        // 他のメンバー → 各ピアを外側にリング配置
        networkPeerBuffer.Clear();
        // Connections that are the local user or have a blank name are dropped, and the ordinal
        // sort by name keeps the ring order stable between refreshes.
        if (client != null)
            foreach (var c in client.GetConnections())
                if (!c.IsMe && !string.IsNullOrWhiteSpace(c.UserName)) networkPeerBuffer.Add(c);
        networkPeerBuffer.Sort((x, y) => string.CompareOrdinal(x.UserName, y.UserName));

        for (int i = 0; i < networkPeerBuffer.Count; i++)
        {
            var c = networkPeerBuffer[i];
            var peerNodeId = PeerNodeId(c.UserName);
            // Peers are spread evenly around a ring starting just past the top; with 4 peers and i
            // = 1 the angle is 2π/4 − π/2 + 0.35 = 0.35 rad.
            double angle = Math.PI * 2 * i / Math.Max(1, networkPeerBuffer.Count) - Math.PI / 2 + 0.35;

            // The own-measurement value is the default and is replaced by the peer-to-self one-way
            // value when one exists, so the edge shows the same direction as the node value.
            BuildSelfEdgeInfo(c, now, out var distMs, out int style, out var label, out var tooltip);
            double oneway = PeerToSelfOneWayMs(session, c);
            if (oneway >= 0)
            {
                distMs = oneway;
                label = oneway.ToString("F0", CultureInfo.InvariantCulture);
                tooltip = $"{c.UserName} → 自分 の片道 {oneway:F0} ms (ノードの数値に使っている向き)\n" + tooltip;
            }

            // Unmeasured peers get a seed distance of 30; EnsureNetworkNode uses the seed only
            // when it creates the node, so later refreshes do not move an existing node.
            double seedDist = distMs > 0 ? distMs : 30.0;
            EnsureNetworkNode(peerNodeId, c.UserName, isMic: false, isSelf: false,
                Math.Cos(angle) * seedDist, Math.Sin(angle) * seedDist,
                peerName: c.UserName, avatarUrl: c.Avatar, userId: c.UserId);
            SetNetworkEdge(SelfNodeId, peerNodeId, distMs, style, label, tooltip);

            if (showMic)
                AddMicNode(peerNodeId, Math.Max(0, c.MicOffsetMs), angle);
        }

        // ピア間の辺
        session.PeerMeshStore.FillSnapshot(meshSnapshotBuffer);
        // The snapshot can contain reports from both members of a pair, and keying by the ordered
        // pair of node ids keeps only the freshest one; with ages 2000 and 7000 ms the 2000 ms
        // report wins, and on a tie the entry already stored stays.
        meshPairBuffer.Clear();
        foreach (var kv in meshSnapshotBuffer)
        {
            var (x, y) = kv.Key;
            if (string.Equals(x, selfName, StringComparison.Ordinal)
                || string.Equals(y, selfName, StringComparison.Ordinal))
                continue; // 自分が絡む辺は上の自分↔ピアの辺で代表させる

            // 現在同室している人どうしに限る (部屋に残ったキャッシュは捨てる)
            if (FindPeer(x) == null || FindPeer(y) == null) continue;
            var key = EdgeKey(PeerNodeId(x), PeerNodeId(y));
            if (meshPairBuffer.TryGetValue(key, out var cur)
                && cur.Item1.MeasurementAgeMs(now) <= kv.Value.MeasurementAgeMs(now))
                continue;
            meshPairBuffer[key] = (kv.Value, x, y);
        }

        // The reference peer name is used only when the reference mode is a peer, and otherwise
        // stays empty so no edge matches it.
        var refPeerName = setting.syncReferenceMode == SyncRefModePeer
            ? setting.syncReferencePeerName ?? "" : "";

        foreach (var (mesh, from, to) in meshPairBuffer.Values)
        {
            var pair = mesh;
            // The estimate is directional, from the reporting member to the other one, and basis
            // records which inputs produced it.
            double oneway = session.PeerMeshStore.EstimateOneWayMs(from, in pair, out var basis);
            long age = pair.MeasurementAgeMs(now);
            // Edges measured more than 5000 ms ago count as stale, and a negative estimate means
            // unknown whatever its age.
            int style = oneway < 0 ? NetworkEdgeUnknown : age > 5000 ? NetworkEdgeStale : NetworkEdgeFresh;
            // Rough bases get a "≈" prefix so that ping-only guesses look different from fuller
            // estimates.
            var label = oneway >= 0 ? (basis.IsRough() ? "≈" : "") + oneway.ToString("F0", CultureInfo.InvariantCulture) : "";
            var basisLabel = basis switch
            {
                MeshOneWayBasis.PingPlusPipeline => $"\n概算: ping/2 に {from} 側の音声の受け渡し分 (他のリンクから見積もり) を足した値",
                MeshOneWayBasis.PingHalf => "\n概算: ping/2 のみ。音声の受け渡し分を含まないため実際より短めです",
                MeshOneWayBasis.ProbeRttHalf => "\n推定: 音声込みの往復 (ProbeRtt) の半分",
                _ => "",
            };
            var tooltip = $"{from} ↔ {to}  ({from} の報告)\n" +
                $"Ping {MeshMsString(pair.PingMs)} / ProbeRtt {MeshMsString(pair.ProbeRttMs)} / Net {MeshMsString(pair.NetRttMs)}\n" +
                $"{from}→{to} {MeshMsString(pair.ForwardMs)} / {to}→{from} {MeshMsString(pair.BackwardMs)}\n" +
                $"計測 {age / 1000.0:F0}s 前{basisLabel}";

            // 選択中の SYNC 基準ピアと組む辺なら、その計測値をそのまま入れる (自分↔基準 と同じ数値に揃える)
            var refPeer = string.Equals(from, refPeerName, StringComparison.Ordinal) ? to
                : string.Equals(to, refPeerName, StringComparison.Ordinal) ? from : "";
            // When one end of the edge is the selected reference peer, the value already used for
            // the sync calculation replaces the mesh estimate; the style computed above is kept.
            if (refPeer.Length > 0
                && session.CurrentSyncPeerDelayInfo.TryGetValue(refPeer, out var info)
                && info.RefToPeerOneWayMs >= 0)
            {
                oneway = info.RefToPeerOneWayMs;
                label = (info.ArrivalSource == SyncArrivalSource.MeshRough ? "≈" : "") + oneway.ToString("F0", CultureInfo.InvariantCulture);
                tooltip = $"基準 {refPeerName} → {refPeer} の片道 {oneway:F0} ms (ノードの数値に使っている向き)\n" + tooltip;
            }

            // Mesh edges are keyed by peer node ids, so they share the dictionary with the self
            // edges without clashing.
            SetNetworkEdge(PeerNodeId(from), PeerNodeId(to), oneway, style, label, tooltip);
        }

        // 自分↔ピア以外の辺で、遅延レポートがまだ届いていないもの (旧クライアント混在など) は薄く見せる
        for (int i = 0; i < networkPeerBuffer.Count; i++)
            for (int j = i + 1; j < networkPeerBuffer.Count; j++)
            {
                // Every pair of current peers that got no live mesh edge above gets a placeholder
                // with distance -1 and style 2, so the graph still shows that the link exists.
                var k = EdgeKey(PeerNodeId(networkPeerBuffer[i].UserName), PeerNodeId(networkPeerBuffer[j].UserName));
                if (!networkEdges.TryGetValue(k, out var e) || !e.Alive)
                    SetNetworkEdge(k.Item1, k.Item2, -1, 2, "",
                        $"{networkPeerBuffer[i].UserName} ↔ {networkPeerBuffer[j].UserName}\nリンク遅延レポート未受信 (相手が旧クライアント等)");
            }

        // Node values are set only after all edges, because their tooltips say they match the edge
        // labels.
        UpdateNetworkNodeValues(session, setting);

        // Sweep comes before layout and render so that departed members take no part in
        // positioning.
        SweepDeadNetworkVisuals();
        RunNetworkLayout();
        RenderNetworkGraph(setting);
        // The relay text is built from the same selfName and tick as the graph.
        NetworkRelayText.Text = BuildNetworkRelayText(session, setting, selfName, now);
    }

    /// <summary>各ノードに載せる値。基準がピアのときは声が自分に届くまでの合計、
    /// それ以外は相手→自分の片道。</summary>
    private void UpdateNetworkNodeValues(SessionManager session, AppSetting.SessionSetting setting)
    {
        // A peer reference without a peer name is treated as no peer reference.
        bool referenceIsPeer = setting.syncReferenceMode == SyncRefModePeer
            && !string.IsNullOrWhiteSpace(setting.syncReferencePeerName);
        var delayInfo = session.CurrentSyncPeerDelayInfo;

        foreach (var node in networkNodes.Values)
        {
            // Mic nodes show no value, and dead nodes are about to be swept.
            if (node.IsMic || !node.Alive) continue;
            if (node.IsSelf)
            {
                SetNodeValue(node, 0, "自分の声は待ち時間なしで聴こえます");
                continue;
            }
            var conn = FindPeer(node.PeerName);
            if (conn == null)
            {
                SetNodeValue(node, -1, "退室しました");
                continue;
            }

            // 基準がピアのときは「声が自分に届くまで」の合計を出す
            if (referenceIsPeer && delayInfo.TryGetValue(node.PeerName, out var info)
                && info.ArrivalSource != SyncArrivalSource.Unmeasured)
            {
                // The arrival source sets how the total is described: measured, estimated, rough,
                // mismatched or legacy.
                var arrivalKind = info.ArrivalSource switch
                {
                    SyncArrivalSource.Reported or SyncArrivalSource.Direct => "実測",
                    SyncArrivalSource.Mesh => "推定",
                    SyncArrivalSource.MeshRough => "概算 (基準との間は ping しか測れておらず、短めに出ることがあります)",
                    SyncArrivalSource.Mismatch => "不一致 (このメンバーは別の基準を見ています)",
                    _ => "旧式 (ピア間の遅延情報がありません)",
                };
                // The breakdown lists reference→peer, the peer's mic offset and peer→self only
                // when the reference-to-peer leg is known; otherwise it explains why the total is
                // a single hop or taken from a round trip.
                var breakdown = info.RefToPeerOneWayMs >= 0
                    ? $"= 基準→{node.PeerName} {info.RefToPeerOneWayMs:F0} + 🎤{Math.Max(0, conn.MicOffsetMs)} + {node.PeerName}→自分 {info.PeerToSelfOneWayMs:F0}  (各辺のラベルと同じ値)"
                    : node.PeerName == setting.syncReferencePeerName
                        ? "基準ピア自身なので 1 ホップ (自分との辺のラベルと同じ値)"
                        : "ピア間の遅延情報が無いため往復から代用 (辺の合計とは一致しません)";
                SetNodeValue(node, info.ArrivalMs,
                    $"{node.PeerName} の声が自分に届くまで {info.ArrivalMs:F0} ms [{arrivalKind}]\n{breakdown}" +
                    DescribeFollowLag(info));
                continue;
            }

            // Without a peer reference, or without a measured arrival, the node shows the same
            // peer-to-self one-way value as its edge.
            double ms = PeerToSelfOneWayMs(session, conn);
            SetNodeValue(node, ms, ms >= 0
                ? $"{node.PeerName} → 自分 の片道 {ms:F0} ms (辺のラベルと同じ値)"
                : node.PeerName + " への遅延を測れていません");
        }
    }

    /// <summary>ピア→自分の片道。計算済みの値、片方向の計測、ProbeRtt の半分の順に使う。</summary>
    private static double PeerToSelfOneWayMs(SessionManager session, ConnectionInfo conn)
    {
        // Sources are tried in order: the value from the sync calculation, then the measured
        // backward direction, then half of ProbeRtt, so a ProbeRtt of 40 ms gives 20 ms.
        if (session.CurrentSyncPeerDelayInfo.TryGetValue(conn.UserName, out var info) && info.PeerToSelfOneWayMs >= 0)
            return info.PeerToSelfOneWayMs;
        if (conn.HasSplitLatency && conn.BackwardLatencyMs > 0) return conn.BackwardLatencyMs;
        if (conn.ProbeRttMs > 0) return conn.ProbeRttMs / 2;
        return -1; // 到達情報なし
    }

    private static void SetNodeValue(NetworkNode node, double ms, string tooltip)
    {
        // F0 rounds, so 12.6 shows as "13 ms", and a negative value shows as "? ms"; the text is
        // assigned only when it changes, to avoid needless UI updates.
        var text = ms >= 0 ? ms.ToString("F0", CultureInfo.InvariantCulture) + " ms" : "? ms";
        if (!string.Equals(node.ValueText.Text, text, StringComparison.Ordinal)) node.ValueText.Text = text;
        SetToolTipIfChanged(node.Circle, tooltip + "\n\nクリックでこのメンバーを SYNC 基準 (クロック) にする / ドラッグで移動");
    }

    /// <summary>
    /// A linear search over the peers gathered in the latest UpdateNetworkView; it returns null for
    /// anyone not in the room at that refresh.
    /// </summary>
    private ConnectionInfo? FindPeer(string userName)
    {
        foreach (var conn in networkPeerBuffer)
            if (string.Equals(conn.UserName, userName, StringComparison.Ordinal)) return conn;
        return null;
    }

    /// <summary>自分↔<paramref name="conn"/>の辺の値 (自分の計測による 1 ホップ)。</summary>
    /// <param name="onewayMs">辺に乗せる片道。計測が無ければ -1。</param>
    /// <param name="style">0: 5 秒以内の計測 / 1: 5 秒以上前の計測 / 2: 計測値なし。</param>
    private static void BuildSelfEdgeInfo(ConnectionInfo conn, long nowTick,
        out double onewayMs, out int style, out string label, out string tooltip)
    {
        // long.MaxValue marks a measurement that has never happened, and it is later turned into
        // "-" in the tooltip.
        long probeAge = conn.ProbeRttUpdatedAtTick > 0 ? nowTick - conn.ProbeRttUpdatedAtTick : long.MaxValue;
        long pingAge = conn.PingUpdatedAtTick > 0 ? nowTick - conn.PingUpdatedAtTick : long.MaxValue;

        // 片方向計測の平均 → ProbeRtt 往復の半分 → ping の半分 の順に使う
        onewayMs = -1;
        // With split latency the edge uses the average of both directions, which puts it on the
        // same scale as half of a round trip.
        if (conn.HasSplitLatency && conn.ProbeRttMs > 0)
            onewayMs = (Math.Max(0, conn.ForwardLatencyMs) + Math.Max(0, conn.BackwardLatencyMs)) / 2;
        else if (conn.ProbeRttMs > 0)
            onewayMs = conn.ProbeRttMs / 2;
        else if (pingAge != long.MaxValue && conn.PingTime > 0)
            onewayMs = conn.PingTime * 1000.0 / 2; // ping 秒 → 片道 ms

        // Math.Min takes the more recent of the two measurements, so an edge is fresh if either
        // was updated within 5000 ms.
        long worstAge = Math.Min(probeAge, pingAge);
        style = onewayMs < 0 ? NetworkEdgeUnknown : worstAge > 5000 ? NetworkEdgeStale : NetworkEdgeFresh;

        label = onewayMs >= 0 ? onewayMs.ToString("F0", CultureInfo.InvariantCulture) : "";
        var probeText = conn.ProbeRttMs > 0 ? conn.ProbeRttMs.ToString("F1", CultureInfo.InvariantCulture) + "ms" : "-";
        var pingText = pingAge != long.MaxValue ? (conn.PingTime * 1000.0).ToString("F1", CultureInfo.InvariantCulture) + "ms" : "-";
        var fwdText = conn.HasSplitLatency ? conn.ForwardLatencyMs.ToString("F1", CultureInfo.InvariantCulture) + "ms" : "-";
        var bwdText = conn.HasSplitLatency ? conn.BackwardLatencyMs.ToString("F1", CultureInfo.InvariantCulture) + "ms" : "-";
        var ageText = worstAge == long.MaxValue ? "-" : (worstAge / 1000.0).ToString("F0", CultureInfo.InvariantCulture) + "s前";
        tooltip = $"自分 ↔ {conn.UserName}  (自分の計測)\n" +
            $"Ping {pingText} / ProbeRtt {probeText}\n" +
            $"自分→{conn.UserName} {fwdText} / {conn.UserName}→自分 {bwdText}\n" +
            $"計測 {ageText}";
    }

    // ============================ ノード ============================

    /// <summary>ノードを作る (既にあればラベルとアバターを更新する)。</summary>
    private NetworkNode EnsureNetworkNode(string id, string label, bool isMic,
        bool isSelf, double seedX, double seedY,
        string peerName = "", string avatarUrl = "", string userId = "")
    {
        if (!networkNodes.TryGetValue(id, out var node))
        {
            // Mic nodes are small dots, and the self node is slightly larger than peer nodes.
            double diameter = isMic ? 14 : (isSelf ? 46 : 42);
            var circle = new Ellipse
            {
                Width = diameter,
                Height = diameter,
                Fill = isMic ? ChartPalette.Brush(ChartRole.Series4) : new Brushes(Colors.Transparent),
                Stroke = isMic ? null : ChartPalette.Brush(ChartRole.Axis),
                StrokeThickness = isMic ? 0 : 1,
            };
            if (!isMic)
            {
                // Only member nodes get a tooltip, an automation name and, further down, an
                // avatar; mic nodes get none of these.
                ToolTipService.SetToolTip(circle, "クリックでこのメンバーを SYNC 基準 (クロック) にする\nドラッグで位置を動かす");
                AutomationProperties.SetName(circle, label);
            }
            // マスターのリング
            var masterRing = new Ellipse
            {
                Width = diameter + 12,
                Height = diameter + 12,
                Stroke = ChartPalette.Brush(ChartRole.Marker),
                StrokeThickness = 2.5,
                Visibility = Visibility.Collapsed,
            };

            // Both stay null for mic nodes, which is why every later use of them is null-checked.
            Ellipse? avatarBackground = null;
            PersonPicture? avatar = null;
            if (!isMic)
            {
                // The avatar is 2 px smaller than the circle so the circle's 1 px stroke stays
                // visible around it.
                double avatarSize = diameter - 2;
                avatarBackground = new Ellipse
                {
                    Width = avatarSize,
                    Height = avatarSize,
                    IsHitTestVisible = false,
                };
                avatar = new PersonPicture
                {
                    Width = avatarSize,
                    Height = avatarSize,
                    Background = new Brushes(Colors.Transparent),
                    IsHitTestVisible = false,
                };
            }

            var labelText = new TextBlock
            {
                Text = label,
                FontSize = isMic ? 10 : 12,
                FontWeight = isMic ? Microsoft.UI.Text.FontWeights.Normal : Microsoft.UI.Text.FontWeights.SemiBold,
                Width = isMic ? 72 : 112,
                TextAlignment = TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
                IsHitTestVisible = false,
            };
            var valueText = new TextBlock
            {
                FontSize = 11,
                FontFamily = new FontFamily("Consolas"),
                Width = 72,
                TextAlignment = TextAlignment.Center,
                IsHitTestVisible = false,
                Visibility = isMic ? Visibility.Collapsed : Visibility.Visible,
            };
            // Z order from back to front is master ring, avatar background, avatar, circle, then
            // the texts, so the circle is the topmost element that receives pointer input.
            Canvas.SetZIndex(masterRing, 4);
            if (avatarBackground != null) Canvas.SetZIndex(avatarBackground, 5);
            if (avatar != null) Canvas.SetZIndex(avatar, 6);
            Canvas.SetZIndex(circle, 7);
            Canvas.SetZIndex(labelText, 8);
            Canvas.SetZIndex(valueText, 8);
            NetworkCanvas.Children.Add(masterRing);
            if (avatarBackground != null) NetworkCanvas.Children.Add(avatarBackground);
            if (avatar != null) NetworkCanvas.Children.Add(avatar);
            NetworkCanvas.Children.Add(circle);
            NetworkCanvas.Children.Add(labelText);
            NetworkCanvas.Children.Add(valueText);

            node = new NetworkNode
            {
                Circle = circle,
                Label = labelText,
                MasterRing = masterRing,
                AvatarBackground = avatarBackground,
                Avatar = avatar,
                ValueText = valueText,
                IsMic = isMic,
                IsSelf = isSelf,
                PeerName = peerName,
                X = seedX,
                Y = seedY,
            };
            networkNodes[id] = node;

            // The handlers capture this node instance, so dragging acts on the node even after the
            // dictionary is rebuilt.
            var captured = node;
            circle.PointerPressed += (_, args) => OnNetworkNodePressed(captured, circle, args);
            circle.PointerMoved += (_, args) => OnNetworkNodeMoved(captured, args);
            circle.PointerReleased += (_, args) => OnNetworkNodeReleased(captured, circle, args);
            circle.PointerCaptureLost += (_, args) => OnNetworkNodeDragEnd(captured);
        }
        else if (!string.Equals(node.Label.Text, label, StringComparison.Ordinal))
        {
            // The label is replaced only when it differs, which avoids resetting the text on every
            // refresh.
            node.Label.Text = label;
        }

        // This runs for both new and existing nodes, so an avatar change is picked up on an
        // existing node as well.
        UpdateNetworkNodeAvatar(node, label, avatarUrl, userId);
        node.Alive = true;
        return node;
    }

    /// <summary>Refresh only when the avatar target changes.</summary>
    private static void UpdateNetworkNodeAvatar(NetworkNode node, string displayName, string avatarUrl, string userId)
    {
        // Mic nodes have no avatar and return here.
        if (node.Avatar == null || node.AvatarBackground == null) return;
        // Display name and initials are cleared so the picture never falls back to lettered
        // initials.
        node.Avatar.DisplayName = "";
        node.Avatar.Initials = "";

        // The URL and the user id together form the avatar target, and nothing is rebuilt while
        // that pair is unchanged.
        var key = avatarUrl + "\n" + userId;
        if (string.Equals(node.AvatarKey, key, StringComparison.Ordinal)) return;
        node.AvatarKey = key;

        node.AvatarBackground.Fill = CloudAvatar.BackgroundFor(avatarUrl, userId);
        node.Avatar.ProfilePicture = CloudAvatar.Build(avatarUrl, userId, () =>
        {
            // The fallback callback applies the preset only if the node still shows the same
            // target, so a late callback for an older avatar cannot overwrite a newer one.
            if (!string.Equals(node.AvatarKey, key, StringComparison.Ordinal)) return;
            node.Avatar.ProfilePicture = CloudAvatar.Preset(userId);
            node.AvatarBackground.Fill = CloudAvatar.PresetBackground(userId);
        });
    }

    /// <summary>マイク遅延のノードと、親ノードとの辺。親ノードの現在位置から
    /// <c>micMs</c> だけ離して置く。</summary>
    private void AddMicNode(string ownerNodeId, int micMs, double angleHint)
    {
        // A zero or negative offset adds no node, and the owner node must already exist; callers
        // ensure the self and peer nodes before calling this.
        if (micMs <= 0) return;
        if (!networkNodes.TryGetValue(ownerNodeId, out var owner)) return;

        string micId = MicNodeId(ownerNodeId);
        // The seed is offset 0.9 rad from the owner's angle; for micMs 50 and angleHint −π/2 that
        // gives about (+39, −31) from the owner.
        double seedX = owner.X + Math.Cos(angleHint + 0.9) * micMs;
        double seedY = owner.Y + Math.Sin(angleHint + 0.9) * micMs;
        EnsureNetworkNode(micId, $"🎤+{micMs}", isMic: true, isSelf: false, seedX, seedY);
        // The mic edge always uses style 0 and carries its offset as the distance, so the layout
        // keeps the mic node that far from its owner.
        SetNetworkEdge(ownerNodeId, micId, micMs, 0, "", $"マイク遅延 {micMs}ms");
    }

    private static ValueTuple<string, string> EdgeKey(string a, string b)
    {
        // Ordinal ordering makes (a, b) and (b, a) the same key, so each pair of nodes has at most
        // one edge.
        return string.CompareOrdinal(a, b) <= 0 ? (a, b) : (b, a);
    }

    private void SetNetworkEdge(string nodeA, string nodeB, double distMs, int style, string labelText, string tooltip)
    {
        var key = EdgeKey(nodeA, nodeB);
        // The line and label are created and added to the canvas only once per key, and later
        // calls just update them.
        if (!networkEdges.TryGetValue(key, out var edge))
        {
            var line = new Line
            {
                StrokeThickness = 1.5,
                Stroke = ChartPalette.Brush(ChartRole.Axis),
            };
            var label = new TextBlock
            {
                FontSize = 11,
                Opacity = 0.85,
            };
            Canvas.SetZIndex(line, 1);
            Canvas.SetZIndex(label, 2);
            NetworkCanvas.Children.Add(line);
            NetworkCanvas.Children.Add(label);
            edge = new NetworkEdge { Line = line, Label = label };
            networkEdges[key] = edge;
        }

        // Setting Alive here is what keeps the edge from being swept in this refresh.
        edge.Alive = true;
        edge.DistMs = distMs;
        edge.Style = style;
        if (!string.Equals(edge.Label.Text, labelText, StringComparison.Ordinal))
            edge.Label.Text = labelText;
        // Tooltips are reassigned only when the text changes, and an empty string clears them by
        // setting null.
        if (!string.Equals(edge.TooltipText, tooltip, StringComparison.Ordinal))
        {
            edge.TooltipText = tooltip;
            ToolTipService.SetToolTip(edge.Line, string.IsNullOrEmpty(tooltip) ? null : tooltip);
            ToolTipService.SetToolTip(edge.Label, string.IsNullOrEmpty(tooltip) ? null : tooltip);
        }

        // AppliedStyle caches the last look applied, so dash arrays are not created again when the
        // style is unchanged.
        if (edge.AppliedStyle == style) return;
        edge.AppliedStyle = style;
        switch (style)
        {
            case NetworkEdgeFresh: // 5 秒以内の計測 → 実線
                edge.Line.StrokeDashArray = null;
                edge.Line.Opacity = 0.55;
                edge.Label.Opacity = 0.85;
                break;
            case NetworkEdgeStale: // 5 秒以上前 → 点線
                edge.Line.StrokeDashArray = new DoubleCollection { 4, 4 };
                edge.Line.Opacity = 0.40;
                edge.Label.Opacity = 0.55;
                break;
            default: // 計測値なし → 点線・かなり透明
                edge.Line.StrokeDashArray = new DoubleCollection { 1, 4 };
                edge.Line.Opacity = 0.30;
                edge.Label.Opacity = 0.40;
                break;
        }
    }
}
