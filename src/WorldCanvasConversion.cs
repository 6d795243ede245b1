/*
 * Converts a scene when the canvas changes shape. Transform picks one uniform scale that fits the
 * whole old canvas inside the new one, plus offsets that center it, and ConvertRect applies that
 * mapping to a rectangle. FitObjects passes every free-standing image and every item through
 * ConvertRect, writes the new rectangles back into the scene and collects a transform operation
 * for each. For an item whose configuration holds a finite positive font size, it also scales the
 * font and adds a configure operation after that item's transform operation. ScaleFontSize applies
 * the same font rule to a configuration JSON string.
 */
namespace PribeZa;

/// <summary>キャンバス向き切替の変換（Doc/world_canvas_size_study_2026-11.md §7）。
/// 旧キャンバスを縦横比を保ったまま新キャンバスに収まる倍率で縮小・中央寄せし、
/// 配置をその変換で移す。文字物体のフォントサイズも同じ倍率で追従させる。</summary>
internal static class WorldCanvasConversion
{
    /// <summary>座標変換: 戻り値の倍率でスケールし、(OffsetX, OffsetY) を足す。</summary>
    public static (double Scale, double OffsetX, double OffsetY) Transform(
        WorldCanvasSize from, WorldCanvasSize to)
    {
        // The smaller axis ratio wins so the whole old canvas fits; e.g. 1600×900 to 900×1600
        // gives min(0.5625, 1.78) = 0.5625, with offsets 0 and (1600 − 506.25) / 2 = 546.875.
        double scale = Math.Min(
            to.SceneWidth / from.SceneWidth, to.SceneHeight / from.SceneHeight);
        return (scale,
            (to.SceneWidth - from.SceneWidth * scale) / 2,
            (to.SceneHeight - from.SceneHeight * scale) / 2);
    }

    /// <summary>フリースタンド画像とすべての物体の配置を変換し、同期操作を返す。
    /// フォントサイズを持つ物体はフォントサイズも変換倍率で追従させる（§7.3）。</summary>
    public static List<WorldSyncOperation> FitObjects(
        WorldSceneModel scene, WorldCanvasSize from, WorldCanvasSize to)
    {
        var operations = new List<WorldSyncOperation>();
        // Only the scale is used here, for font sizes; ConvertRect recomputes the full transform
        // for each rectangle.
        double scale = Transform(from, to).Scale;

        // フリースタンド画像と物体を変換対象にする。
        var references = new List<WorldObjectRef>();
        foreach (var image in scene.Images)
        {
            if (image.IsFreeStanding)
            {
                references.Add(new(WorldObjectKind.Image, image.ObjectId));
            }
        }
        foreach (var item in scene.Items)
        {
            references.Add(new(WorldObjectKind.Item, item.ItemId));
        }

        foreach (var reference in references)
        {
            // A reference the scene cannot resolve to a rectangle is skipped entirely, font
            // scaling included.
            if (!scene.TryGetRect(reference, out var rect))
            {
                continue;
            }
            scene.SetRect(reference, ConvertRect(rect, from, to));
            if (WorldEditCommands.TransformOperation(scene, reference) is { } operation)
            {
                operations.Add(operation);
            }

            // フォントサイズも倍率で追従させる（物体型の設定変更の操作。
            // Doc/world_canvas_size_study_2026-11.md §7.3）
            if (reference.Kind == WorldObjectKind.Item
                && scene.Items.Find(x => x.ItemId == reference.Id) is { } item
                && item.CreateConfiguration() is { } configuration
                && configuration.FontSize is { } fontSize
                && float.IsFinite(fontSize) && fontSize > 0)
            {
                // Rounded to one decimal and floored at 1, the same rule as ScaleFontSize; e.g. 24
                // × 0.5625 = 13.5.
                configuration.FontSize = (float)Math.Max(1, Math.Round(fontSize * scale, 1));
                item.ApplyConfiguration(configuration);
                operations.Add(new()
                {
                    Kind = WorldSyncOperationKind.ItemConfigure,
                    ObjectId = item.ItemId,
                    ItemKind = item.Kind,
                    ConfigurationJson = WorldItemSerializer.SerializeConfiguration(item)
                });
            }
        }
        return operations;
    }

    /// <summary>配置の変換（幅・高さは 16 を下限にする）。</summary>
    public static WorldRect ConvertRect(WorldRect rect, WorldCanvasSize from, WorldCanvasSize to)
    {
        var (scale, offsetX, offsetY) = Transform(from, to);
        return new(
            rect.X * scale + offsetX,
            rect.Y * scale + offsetY,
            Math.Max(16, rect.Width * scale),
            Math.Max(16, rect.Height * scale));
    }

    /// <summary>設定 JSON の font_size を倍率で拡縮する（下限 1・小数 1 桁に丸める。§7.3）。
    /// JSON オブジェクトでない入力・font_size が数値でない入力・解釈できない JSON・
    /// 不正な倍率はそのまま返す。</summary>
    public static string? ScaleFontSize(string? configurationJson, double scale)
    {
        if (string.IsNullOrWhiteSpace(configurationJson)
            || !double.IsFinite(scale) || scale <= 0)
        {
            return configurationJson;
        }

        try
        {
            // The input comes back unchanged when the root is not an object, font_size is absent
            // or not readable as a double (a string value fails TryGetValue), or the number is not
            // finite.
            if (System.Text.Json.Nodes.JsonNode.Parse(configurationJson) is not
                    System.Text.Json.Nodes.JsonObject document ||
                document["font_size"] is not System.Text.Json.Nodes.JsonValue fontSize ||
                !fontSize.TryGetValue(out double size) || !double.IsFinite(size))
            {
                return configurationJson;
            }
            document["font_size"] = Math.Max(1, Math.Round(size * scale, 1));
            // The result is the reserialized node tree, not an edit of the original text.
            return document.ToJsonString();
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed JSON makes JsonNode.Parse throw JsonException, and the original string is
            // returned instead.
            return configurationJson;
        }
    }
}
