/*
 * Maintains a delay network diagram on a canvas, with layout coordinates in milliseconds. Each
 * update removes nodes and edges whose Alive flag is off, then RunNetworkLayout fills the layout
 * lists and relaxes node positions. RenderNetworkGraph, which needs those lists filled, derives a
 * target scale and center. AnimateNetworkView eases the shown scale, center and per-node draw
 * positions toward their targets, and ApplyNetworkTransform maps them to pixels. While
 * networkDragNode is set, the view scale and center are frozen and the dragged node follows the
 * pointer. A press and release without movement on a non-mic node switches the sync reference
 * setting and saves it.
 */
namespace PribeZa;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

public sealed partial class LSSS_SyncMonitor
{
    // NetworkNode and NetworkEdge stand in LSSS_SyncMonitor.UpdateTick.cs.

    private const double DragMoveThresholdPx = 4.0;

    /// <summary>
    /// Stale keys go into a reusable list first, because removing entries from a dictionary while
    /// enumerating it throws.
    /// </summary>
    private void SweepDeadNetworkVisuals()
    {
        networkStaleNodeKeys.Clear();
        foreach (var pair in networkNodes)
        {
            if (!pair.Value.Alive)
            {
                networkStaleNodeKeys.Add(pair.Key);
            }
        }
        foreach (var key in networkStaleNodeKeys)
        {
            var node = networkNodes[key];
            // A swept node that is being dragged is released, so auto-fitting in
            // RenderNetworkGraph and AnimateNetworkView resumes instead of waiting on a removed
            // node.
            if (ReferenceEquals(networkDragNode, node))
            {
                networkDragNode = null;
            }
            NetworkCanvas.Children.Remove(node.Circle);
            NetworkCanvas.Children.Remove(node.Label);
            NetworkCanvas.Children.Remove(node.MasterRing);
            NetworkCanvas.Children.Remove(node.ValueText);
            // Avatar shapes are optional per node, so they are removed only when they exist.
            if (node.Avatar != null)
            {
                NetworkCanvas.Children.Remove(node.Avatar);
            }
            if (node.AvatarBackground != null)
            {
                NetworkCanvas.Children.Remove(node.AvatarBackground);
            }
            networkNodes.Remove(key);
        }

        // Edges are swept only on their own Alive flag. An edge whose endpoint node was removed
        // stays here, but layout and transform skip it when the key lookup fails.
        networkStaleEdgeKeys.Clear();
        foreach (var pair in networkEdges)
        {
            if (!pair.Value.Alive)
            {
                networkStaleEdgeKeys.Add(pair.Key);
            }
        }
        foreach (var key in networkStaleEdgeKeys)
        {
            var edge = networkEdges[key];
            NetworkCanvas.Children.Remove(edge.Line);
            NetworkCanvas.Children.Remove(edge.Label);
            networkEdges.Remove(key);
        }
    }

    /// <summary>
    /// エッジ長を遅延(ms)に合わせるバネ、ノード同士の反発、エッジ上に重なったノードの押し出しを
    /// 一定回数繰り返す。座標系は ms 単位。
    /// </summary>
    private void RunNetworkLayout()
    {
        // The lists are rebuilt on every call. Node X/Y persist across calls, so the relaxation
        // continues from the previous result rather than restarting.
        networkLayoutNodes.Clear();
        foreach (var node in networkNodes.Values)
        {
            if (node.Alive)
            {
                networkLayoutNodes.Add(node);
            }
        }

        networkLayoutEdges.Clear();
        networkClearanceEdges.Clear();
        foreach (var pair in networkEdges)
        {
            var edge = pair.Value;
            // Item1 of the key is the start node id and Item2 the end node id. Both must exist and
            // be alive for the edge to take part.
            if (edge.Alive &&
                networkNodes.TryGetValue(pair.Key.Item1, out var start) && start.Alive &&
                networkNodes.TryGetValue(pair.Key.Item2, out var end) && end.Alive)
            {
                // A negative DistMs leaves the edge without a spring but still keeps nodes off its
                // line. The 0.5 ms floor gives a zero delay a small nonzero target length.
                if (edge.DistMs >= 0)
                {
                    networkLayoutEdges.Add((start, end, Math.Max(0.5, edge.DistMs)));
                }
                networkClearanceEdges.Add((start, end));
            }
        }

        // 画面上の最小間隔(px)を現在の縮尺で ms に換算する。
        var pxPerMs = networkPxPerMs > 0 ? networkPxPerMs : 4.0;
        var minSeparationMs = Math.Clamp(46.0 / pxPerMs, 1.0, 80.0);
        var edgeClearanceMs = Math.Clamp(20.0 / pxPerMs, 0.5, 40.0);

        // Each of the 40 passes runs springs, then pairwise repulsion, then edge clearance. Later
        // steps can partly undo earlier ones, and the repeated passes let them settle.
        for (var iteration = 0; iteration < 40; iteration++)
        {
            foreach (var (start, end, targetMs) in networkLayoutEdges)
            {
                var dx = end.X - start.X;
                var dy = end.Y - start.Y;
                var dist = Math.Sqrt(dx * dx + dy * dy);
                // Coincident endpoints get an arbitrary fixed direction so that the division by
                // dist stays finite.
                if (dist < 0.001)
                {
                    dx = 0.5;
                    dy = 0.3;
                    dist = Math.Sqrt(dx * dx + dy * dy);
                }
                // Example: dist 30, target 10 gives pull 0.22 × 20 = 4.4, and each free end moves
                // 2.2 toward the other. A negative pull pushes the ends apart, and the ±10 clamp
                // limits jumps from badly placed nodes.
                var pull = Math.Clamp(0.22 * (dist - targetMs), -10.0, 10.0);
                var ux = dx / dist;
                var uy = dy / dist;
                // Pinned or dragged nodes stay put. The free end still moves only half the pull,
                // so springs attached to fixed nodes close their gap more slowly.
                if (!start.Pinned && !start.Dragging)
                {
                    start.X += ux * pull * 0.5;
                    start.Y += uy * pull * 0.5;
                }
                if (!end.Pinned && !end.Dragging)
                {
                    end.X -= ux * pull * 0.5;
                    end.Y -= uy * pull * 0.5;
                }
            }

            // Every unordered pair is checked once, so the cost grows with the square of the node
            // count. Only pairs closer than minSeparationMs are pushed.
            for (var i = 0; i < networkLayoutNodes.Count; i++)
            {
                for (var j = i + 1; j < networkLayoutNodes.Count; j++)
                {
                    var first = networkLayoutNodes[i];
                    var second = networkLayoutNodes[j];
                    var dx = second.X - first.X;
                    var dy = second.Y - first.Y;
                    var dist = Math.Sqrt(dx * dx + dy * dy);
                    if (dist >= minSeparationMs)
                    {
                        continue;
                    }
                    if (dist < 0.001)
                    {
                        // The direction depends on j − i, so several nodes stacked on one point
                        // are split in different directions instead of moving together.
                        dx = (j - i) * 0.13;
                        dy = 0.7;
                        dist = Math.Sqrt(dx * dx + dy * dy);
                    }
                    // Example: minSeparationMs 11.5 and dist 5.5 give push 3, and each free node
                    // moves 1.5 away from the other.
                    var push = Math.Min(10.0, (minSeparationMs - dist) * 0.5);
                    var ux = dx / dist;
                    var uy = dy / dist;
                    if (!first.Pinned && !first.Dragging)
                    {
                        first.X -= ux * push * 0.5;
                        first.Y -= uy * push * 0.5;
                    }
                    if (!second.Pinned && !second.Dragging)
                    {
                        second.X += ux * push * 0.5;
                        second.Y += uy * push * 0.5;
                    }
                }
            }

            foreach (var (start, end) in networkClearanceEdges)
            {
                foreach (var other in networkLayoutNodes)
                {
                    // The edge's own endpoints are never pushed off it, and fixed nodes are
                    // skipped. Only the third node moves in this step.
                    if (ReferenceEquals(other, start) || ReferenceEquals(other, end) || other.Pinned || other.Dragging)
                    {
                        continue;
                    }
                    var ex = end.X - start.X;
                    var ey = end.Y - start.Y;
                    var lengthSq = ex * ex + ey * ey;
                    if (lengthSq < 0.0001)
                    {
                        continue;
                    }
                    // t is the projection of the node onto the edge as a fraction of its length.
                    // Nodes near either end (t outside 0.05–0.95) are left to the pairwise
                    // repulsion.
                    var t = ((other.X - start.X) * ex + (other.Y - start.Y) * ey) / lengthSq;
                    if (t <= 0.05 || t >= 0.95)
                    {
                        continue;
                    }
                    var projX = start.X + t * ex;
                    var projY = start.Y + t * ey;
                    var offX = other.X - projX;
                    var offY = other.Y - projY;
                    var distance = Math.Sqrt(offX * offX + offY * offY);
                    if (distance >= edgeClearanceMs)
                    {
                        continue;
                    }
                    double nx, ny;
                    // A node lying exactly on the line has no offset direction, so it is pushed
                    // along the edge's perpendicular (−ey, ex) normalized.
                    if (distance < 0.001)
                    {
                        var length = Math.Sqrt(lengthSq);
                        nx = -ey / length;
                        ny = ex / length;
                    }
                    else
                    {
                        nx = offX / distance;
                        ny = offY / distance;
                    }
                    // Example: clearance 5 ms and distance 2 ms give shift min(10, 3 × 0.6) = 1.8
                    // ms away from the line.
                    var shift = Math.Min(10.0, (edgeClearanceMs - distance) * 0.6);
                    other.X += nx * shift;
                    other.Y += ny * shift;
                }
            }
        }
    }

    /// <summary>
    /// Returns early until RunNetworkLayout has produced live nodes. An empty master id means no
    /// peer is marked as master, and self-master applies in either self mode.
    /// </summary>
    private void RenderNetworkGraph(AppSetting.SessionSetting setting)
    {
        if (networkLayoutNodes.Count == 0)
        {
            return;
        }
        networkMasterNodeId = setting.syncReferenceMode == SyncRefModePeer && !string.IsNullOrWhiteSpace(setting.syncReferencePeerName)
            ? PeerNodeId(setting.syncReferencePeerName)
            : "";
        networkSelfIsMaster = setting.syncReferenceMode == SyncRefModeSelfBgm || setting.syncReferenceMode == SyncRefModeSelfMic;

        // ドラッグ中は縮尺・中心を固定し、指の下でノードが逃げないようにする。
        if (networkDragNode == null)
        {
            var minX = double.MaxValue;
            var maxX = double.MinValue;
            var minY = double.MaxValue;
            var maxY = double.MinValue;
            foreach (var node in networkLayoutNodes)
            {
                if (node.X < minX)
                {
                    minX = node.X;
                }
                if (node.X > maxX)
                {
                    maxX = node.X;
                }
                if (node.Y < minY)
                {
                    minY = node.Y;
                }
                if (node.Y > maxY)
                {
                    maxY = node.Y;
                }
            }
            // Spans are floored at 1 ms so a single node or a straight line of nodes cannot divide
            // by zero.
            var spanX = Math.Max(1.0, maxX - minX);
            var spanY = Math.Max(1.0, maxY - minY);
            // 140 px is reserved as margin. Example: an 800×600 canvas with a 50×20 ms span gives
            // min(660/50, 460/20) = 13.2 px/ms, which is then clamped into 0.4–40.
            var scale = Math.Min((networkCanvasWidth - 140.0) / spanX, (networkCanvasHeight - 140.0) / spanY);
            scale = Math.Clamp(scale, 0.4, 40.0);
            var centerX = (minX + maxX) / 2.0;
            var centerY = (minY + maxY) / 2.0;
            networkTargetPxPerMs = scale;
            networkTargetCenterX = centerX;
            networkTargetCenterY = centerY;
            // The first valid render jumps straight to the target. From then on only the targets
            // change, and AnimateNetworkView eases toward them.
            if (!networkRenderValid)
            {
                networkPxPerMs = scale;
                networkRenderCenterX = centerX;
                networkRenderCenterY = centerY;
                networkRenderValid = true;
            }
        }
        // The transform and scale bar are reapplied even during a drag, using the frozen scale and
        // center.
        ApplyNetworkTransform();
        UpdateNetworkScaleBar();
    }

    /// <summary>
    /// Eases by 18 % of the remaining gap per call. Example: scale 10 toward 20 goes 11.8, then
    /// 13.28, and so on. Updates stop once the gaps fall under the thresholds, so
    /// ApplyNetworkTransform runs only when something moved.
    /// </summary>
    private void AnimateNetworkView()
    {
        if (!networkRenderValid)
        {
            return;
        }
        var changed = false;
        if (networkDragNode == null && networkTargetPxPerMs > 0)
        {
            var dScale = networkTargetPxPerMs - networkPxPerMs;
            var dCenterX = networkTargetCenterX - networkRenderCenterX;
            var dCenterY = networkTargetCenterY - networkRenderCenterY;
            if (Math.Abs(dScale) > 0.0001 || Math.Abs(dCenterX) > 0.01 || Math.Abs(dCenterY) > 0.01)
            {
                networkPxPerMs += dScale * 0.18;
                networkRenderCenterX += dCenterX * 0.18;
                networkRenderCenterY += dCenterY * 0.18;
                changed = true;
            }
        }
        foreach (var pair in networkNodes)
        {
            var node = pair.Value;
            if (!node.Alive)
            {
                continue;
            }
            // A newly drawn node appears at its layout position without easing in from elsewhere.
            if (!node.DrawValid)
            {
                node.DrawX = node.X;
                node.DrawY = node.Y;
                node.DrawValid = true;
                changed = true;
            }
            else if (node.Dragging)
            {
                node.DrawX = node.X;
                node.DrawY = node.Y;
                changed = true;
            }
            else
            {
                var dx = node.X - node.DrawX;
                var dy = node.Y - node.DrawY;
                if (!(Math.Abs(dx) < 0.01) || !(Math.Abs(dy) < 0.01))
                {
                    node.DrawX += dx * 0.18;
                    node.DrawY += dy * 0.18;
                    changed = true;
                }
            }
        }
        if (changed)
        {
            ApplyNetworkTransform();
        }
    }

    /// <summary>
    /// Maps draw coordinates to pixels as (draw − center) × pxPerMs + half the canvas size.
    /// Example: center 10, 5 px/ms, width 800 and DrawX 14 give 20 + 400 = 420. Node positions are
    /// computed first because the edge loop reads the ScreenX/ScreenY stored here.
    /// </summary>
    private void ApplyNetworkTransform()
    {
        if (!networkRenderValid)
        {
            return;
        }
        foreach (var pair in networkNodes)
        {
            var node = pair.Value;
            if (!node.Alive)
            {
                continue;
            }
            if (!node.DrawValid)
            {
                node.DrawX = node.X;
                node.DrawY = node.Y;
                node.DrawValid = true;
            }
            var sx = (node.DrawX - networkRenderCenterX) * networkPxPerMs + networkCanvasWidth / 2.0;
            var sy = (node.DrawY - networkRenderCenterY) * networkPxPerMs + networkCanvasHeight / 2.0;
            node.ScreenX = sx;
            node.ScreenY = sy;
            var radius = node.Circle.Width / 2.0;
            Canvas.SetLeft(node.Circle, sx - radius);
            Canvas.SetTop(node.Circle, sy - radius);
            Canvas.SetLeft(node.Label, sx - node.Label.Width / 2.0);
            Canvas.SetTop(node.Label, sy + radius + 4.0);
            // Mic nodes carry no value text or avatar placement, so only the circle and label are
            // positioned for them.
            if (!node.IsMic)
            {
                Canvas.SetLeft(node.ValueText, sx - node.ValueText.Width / 2.0);
                Canvas.SetTop(node.ValueText, sy - radius - 20.0);
                if (node.AvatarBackground != null)
                {
                    Canvas.SetLeft(node.AvatarBackground, sx - node.AvatarBackground.Width / 2.0);
                    Canvas.SetTop(node.AvatarBackground, sy - node.AvatarBackground.Height / 2.0);
                }
                if (node.Avatar != null)
                {
                    Canvas.SetLeft(node.Avatar, sx - node.Avatar.Width / 2.0);
                    Canvas.SetTop(node.Avatar, sy - node.Avatar.Height / 2.0);
                }
            }
            // A node gets the master ring either when its key matches the peer master id or when
            // it is the self node and a self mode is the reference.
            var isMaster = (networkMasterNodeId.Length > 0 && string.Equals(pair.Key, networkMasterNodeId, StringComparison.Ordinal)) ||
                           (node.IsSelf && networkSelfIsMaster);
            node.MasterRing.Visibility = isMaster ? Visibility.Visible : Visibility.Collapsed;
            if (isMaster)
            {
                var ringRadius = node.MasterRing.Width / 2.0;
                Canvas.SetLeft(node.MasterRing, sx - ringRadius);
                Canvas.SetTop(node.MasterRing, sy - ringRadius);
            }
        }

        foreach (var pair in networkEdges)
        {
            var edge = pair.Value;
            if (!edge.Alive ||
                !networkNodes.TryGetValue(pair.Key.Item1, out var start) || !start.Alive ||
                !networkNodes.TryGetValue(pair.Key.Item2, out var end) || !end.Alive)
            {
                continue;
            }
            edge.Line.X1 = start.ScreenX;
            edge.Line.Y1 = start.ScreenY;
            edge.Line.X2 = end.ScreenX;
            edge.Line.Y2 = end.ScreenY;
            var midX = (start.ScreenX + end.ScreenX) / 2.0;
            var midY = (start.ScreenY + end.ScreenY) / 2.0;
            var dx = end.ScreenX - start.ScreenX;
            var dy = end.ScreenY - start.ScreenY;
            // The label offset is the line's normal scaled to 11 px, lifted by 7 px. Example: a
            // horizontal line (dy 0, dx 100) gives offsets (0, 4). Lines of 1 px or shorter use
            // the fixed offset (4, −16).
            var length = Math.Sqrt(dx * dx + dy * dy);
            // ラベルは線の法線方向へ少しずらして線と重ならないようにする。
            var offsetX = 4.0;
            var offsetY = -16.0;
            if (length > 1.0)
            {
                offsetX = -dy / length * 11.0;
                offsetY = dx / length * 11.0 - 7.0;
            }
            Canvas.SetLeft(edge.Label, midX + offsetX);
            Canvas.SetTop(edge.Label, midY + offsetY);
        }
    }

    private void UpdateNetworkScaleBar()
    {
        // The bar line and text are created on first use and kept. Z-index 7 draws them above the
        // graph shapes added at lower indices.
        if (networkScaleBarLine == null || networkScaleBarText == null)
        {
            networkScaleBarLine = new Line
            {
                Stroke = ChartPalette.Brush(ChartRole.Axis),
                StrokeThickness = 2.0,
                Opacity = 0.75,
            };
            networkScaleBarText = new TextBlock { FontSize = 11.0, Opacity = 0.75 };
            Canvas.SetZIndex(networkScaleBarLine, 7);
            Canvas.SetZIndex(networkScaleBarText, 7);
            NetworkCanvas.Children.Add(networkScaleBarLine);
            NetworkCanvas.Children.Add(networkScaleBarText);
        }

        // 150px に収まる最大の候補長を選ぶ。
        var scaleMs = 1;
        // Keeps the last candidate whose pixel length fits in 150 px. If none fits, 1 ms is shown.
        // Example: at 13.2 px/ms, a 10 ms candidate (132 px) fits and a 20 ms one (264 px) does
        // not.
        foreach (var candidate in ScaleBarCandidatesMs)
        {
            if (candidate * networkPxPerMs <= 150.0)
            {
                scaleMs = candidate;
            }
        }
        // The bar is at least 4 px long so it stays visible at very small scales.
        var barLength = Math.Max(4.0, scaleMs * networkPxPerMs);
        networkScaleBarLine.X1 = 16.0;
        networkScaleBarLine.Y1 = networkCanvasHeight - 18.0;
        networkScaleBarLine.X2 = 16.0 + barLength;
        networkScaleBarLine.Y2 = networkCanvasHeight - 18.0;
        var text = $"{scaleMs} ms";
        // The text is assigned only when it differs, which avoids redundant TextBlock updates on
        // every call.
        if (!string.Equals(networkScaleBarText.Text, text, StringComparison.Ordinal))
        {
            networkScaleBarText.Text = text;
        }
        Canvas.SetLeft(networkScaleBarText, 16.0 + barLength + 6.0);
        Canvas.SetTop(networkScaleBarText, networkCanvasHeight - 26.0);
    }

    private void ReadNetworkViewOptions()
    {
        NetworkShowMicCheck.IsChecked = AppSetting.Instance.uiSetting.syncMonitorNetworkShowMic;
    }

    /// <summary>
    /// Saves only when the stored value actually changes. A failed save is ignored and only the
    /// in-memory value differs. The view is redrawn only while it is open in network mode.
    /// </summary>
    private void NetworkShowMicCheck_Changed(object sender, RoutedEventArgs e)
    {
        var show = NetworkShowMicCheck.IsChecked == true;
        if (AppSetting.Instance.uiSetting.syncMonitorNetworkShowMic != show)
        {
            AppSetting.Instance.uiSetting.syncMonitorNetworkShowMic = show;
            try
            {
                AppSetting.Instance.Save();
            }
            catch (Exception)
            {
                // 表示チェックボックスの反映失敗は再起動時に戻るだけで実害がない。
            }
        }
        if (IsNetworkViewMode && !isClosed)
        {
            UpdateNetworkView(SessionManager.Instance, SessionManager.Instance.Client, AppSetting.Instance);
        }
    }

    /// <summary>
    /// Setting networkDragNode freezes the view's scale and center. The press position is kept in
    /// canvas pixels for the movement threshold, and capture keeps moves and the release coming
    /// even when the pointer leaves the circle.
    /// </summary>
    private void OnNetworkNodePressed(NetworkNode node, Ellipse circle, PointerRoutedEventArgs e)
    {
        networkDragNode = node;
        node.Dragging = true;
        var position = e.GetCurrentPoint(NetworkCanvas).Position;
        node.PressX = position.X;
        node.PressY = position.Y;
        node.Moved = false;
        try
        {
            circle.CapturePointer(e.Pointer);
        }
        catch (Exception)
        {
            // ポインタキャプチャ失敗時は通常どおりPointerReleased側で解放処理を行う。
        }
        e.Handled = true;
    }

    private void OnNetworkNodeMoved(NetworkNode node, PointerRoutedEventArgs e)
    {
        if (!node.Dragging || !networkRenderValid || networkPxPerMs <= 0)
        {
            return;
        }
        var position = e.GetCurrentPoint(NetworkCanvas).Position;
            // Moved becomes true once the pointer leaves the 4 px box around the press point on
            // either axis. It stays true until the next press, so returning to the start does not
            // turn the gesture back into a click.
            if (Math.Abs(position.X - node.PressX) > DragMoveThresholdPx ||
                Math.Abs(position.Y - node.PressY) > DragMoveThresholdPx)
        {
            node.Moved = true;
        }
        // This is the inverse of ApplyNetworkTransform. Example: center 10, 5 px/ms, width 800 and
        // pointer x 420 give X = 10 + 20/5 = 14 ms.
        node.X = networkRenderCenterX + (position.X - networkCanvasWidth / 2.0) / networkPxPerMs;
        node.Y = networkRenderCenterY + (position.Y - networkCanvasHeight / 2.0) / networkPxPerMs;
        node.DrawX = node.X;
        node.DrawY = node.Y;
        node.DrawValid = true;
        ApplyNetworkTransform();
        e.Handled = true;
    }

    private void OnNetworkNodeReleased(NetworkNode node, Ellipse circle, PointerRoutedEventArgs e)
    {
        try
        {
            circle.ReleasePointerCapture(e.Pointer);
        }
        catch (Exception)
        {
        }
        // Actionability is captured before the drag ends. A press without movement on a non-mic
        // node acts as a click that changes the sync reference.
        var isActionable = !node.Moved && !node.IsMic;
        OnNetworkNodeDragEnd(node);
        if (isActionable)
        {
            SetSyncReferenceFromNetworkNode(node);
        }
        e.Handled = true;
    }

    /// <summary>
    /// ネットワーク図上のノード（自分 / ピア）から SYNC基準を変える。自分ノードは SelfBgm、
    /// ピアノードはそのピアを基準にし、SYNC機能と出力側の遅延補正も有効にする。
    /// </summary>
    private void SetSyncReferenceFromNetworkNode(NetworkNode node)
    {
        // The self node selects SelfBgm. A peer node selects peer mode with that peer's name, and
        // a peer without a name changes nothing. Either way, auto BGM reference is turned off and
        // the sync feature and both output delay flags are turned on.
        var setting = AppSetting.Instance.sessionSetting;
        var changed = false;
        if (node.IsSelf)
        {
            if (setting.syncReferenceMode != SyncRefModeSelfBgm)
            {
                setting.syncReferenceMode = SyncRefModeSelfBgm;
                changed = true;
            }
        }
        else
        {
            if (string.IsNullOrEmpty(node.PeerName))
            {
                return;
            }
            if (setting.syncReferencePeerName != node.PeerName)
            {
                setting.syncReferencePeerName = node.PeerName;
                changed = true;
            }
            if (setting.syncReferenceMode != SyncRefModePeer)
            {
                setting.syncReferenceMode = SyncRefModePeer;
                changed = true;
            }
        }
        if (setting.syncAutoBgmReference)
        {
            setting.syncAutoBgmReference = false;
            changed = true;
        }
        if (!setting.syncFeatureEnabled)
        {
            setting.syncFeatureEnabled = true;
            changed = true;
        }
        if (!setting.asioSyncDelay)
        {
            setting.asioSyncDelay = true;
            changed = true;
        }
        if (!setting.wasapiSyncDelay)
        {
            setting.wasapiSyncDelay = true;
            changed = true;
        }
        // When every value already matched, nothing is saved or refreshed.
        if (!changed)
        {
            return;
        }
        // The settings are saved first, then the dependent sync state, output buttons and
        // alignment are refreshed from the new values, and finally the diagram is redrawn.
        AppSetting.Instance.Save();
        SyncLegacyTargetFromReferenceSetting();
        RefreshRoomSyncDelay();
        UpdateOutputSyncButtons();
        RefreshRoomMonitorAlign();
        if (IsNetworkViewMode && !isClosed)
        {
            UpdateNetworkView(SessionManager.Instance, SessionManager.Instance.Client, AppSetting.Instance);
        }
    }

    /// <summary>
    /// networkDragNode is cleared only when it still points at this node, so ending a drag never
    /// releases a different node.
    /// </summary>
    private void OnNetworkNodeDragEnd(NetworkNode node)
    {
        node.Dragging = false;
        if (ReferenceEquals(networkDragNode, node))
        {
            networkDragNode = null;
        }
    }

    /// <summary>
    /// Outside peer-reference mode, a single fixed line is returned. Otherwise the header line is
    /// followed by one line per peer in networkPeerBuffer, skipping the reference peer itself.
    /// </summary>
    private string BuildNetworkRelayText(SessionManager session, AppSetting.SessionSetting setting, string myName, long nowTick)
    {
        if (setting.syncReferenceMode != SyncRefModePeer || string.IsNullOrWhiteSpace(setting.syncReferencePeerName))
        {
            return "SYNC基準: 自分 (経由遅延の一覧はピア基準選択時に表示)";
        }
        var referenceName = setting.syncReferencePeerName;
        var builder = new StringBuilder();
        builder.Append($"SYNC基準: {referenceName}");
        var reference = FindPeer(referenceName);
        // If the reference peer is found but has no positive probe RTT, the header gets no extra
        // detail.
        if (reference != null && reference.ProbeRttMs > 0)
        {
            builder.Append($"  (自分↔基準 往復 {reference.ProbeRttMs.ToString("F1", CultureInfo.InvariantCulture)}ms + 🎤{reference.MicOffsetMs}ms)");
        }
        else if (reference == null)
        {
            builder.Append("  (基準ピアが室内に見つかりません)");
        }
        _ = session.PeerMeshStore;
        foreach (var peer in networkPeerBuffer)
        {
            if (string.Equals(peer.UserName, referenceName, StringComparison.Ordinal))
            {
                continue;
            }
            builder.AppendLine();
            // Negative mic offsets are shown as 0.
            var micMs = Math.Max(0, peer.MicOffsetMs);
            // A peer with no delay info, or one whose arrival is unmeasured, gets a placeholder
            // line instead of numbers.
            if (!session.CurrentSyncPeerDelayInfo.TryGetValue(peer.UserName, out var info) || info.ArrivalSource == SyncArrivalSource.Unmeasured)
            {
                builder.Append($"  {peer.UserName}: 経由遅延 -  (到着時刻を測れていません)");
            }
            else if (info.RefToPeerOneWayMs >= 0 && info.PeerToSelfOneWayMs >= 0)
            {
                builder.Append(
                    $"  {peer.UserName}: {referenceName}→{peer.UserName} {info.RefToPeerOneWayMs.ToString("F0", CultureInfo.InvariantCulture)} + 🎤{micMs} + {peer.UserName}→自分 {info.PeerToSelfOneWayMs.ToString("F0", CultureInfo.InvariantCulture)} = {info.ArrivalMs.ToString("F0", CultureInfo.InvariantCulture)} ms" +
                    (info.ArrivalSource == SyncArrivalSource.MeshRough ? "  (概算: 基準との間は ping のみ)" : ""));
            }
            else
            {
                // Without per-leg values, only the arrival time is shown, noted as derived from
                // the round trip.
                builder.Append(
                    $"  {peer.UserName}: 到着 {info.ArrivalMs.ToString("F0", CultureInfo.InvariantCulture)} ms" +
                    "  (ピア間の遅延情報が無く往復から代用。経路の内訳は出せません)");
            }
        }
        return builder.ToString();
    }
}
