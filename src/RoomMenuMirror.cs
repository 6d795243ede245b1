/*
 * Turns menu sections into a top-level list of header items whose children are copies of each
 * section's items, with every action rerouted through the supplied post callback. Build asks each
 * section for its items, passes them to Wrap, and puts a placeholder child where a section fails
 * or yields nothing. Wrap copies items recursively, using StripShortcut to trim display text and
 * optionally bringing the host window forward before an action runs.
 */
using System;
using System.Collections.Generic;

namespace PribeZa;

/// <summary>
/// メニュー項目を、実行時に<c>post</c>でUIスレッドへ戻すよう写したものに組み直す。
/// </summary>
internal static class RoomMenuMirror
{
    internal const string BuildFailedText = "メニューを組めませんでした";

    /// <summary>
    /// トップレベル項目を順に組む。ヘッダは見出し+子項目、中身が無ければ「項目がありません」だけを置く。
    /// </summary>
    public static List<MenuAction> Build(
        IReadOnlyList<MenuSection> sections,
        Action<Action> post,
        Action<string, Exception>? onBuildFailed = null,
        Action? bringHostFront = null)
    {
        // One header item per section, so the section count is the exact final size.
        var top = new List<MenuAction>(sections.Count);

        foreach (var section in sections)
        {
            // ここで失敗しても他のヘッダを止めず、要因を通知して失敗を示す項目だけを置く。
            IReadOnlyList<MenuAction> raw;
            try { raw = section.Items(); }
            catch (Exception ex)
            {
                onBuildFailed?.Invoke(section.Title, ex);
                // The fallback item has no action, so Wrap copies it unchanged apart from text
                // trimming.
                raw = [new MenuAction(BuildFailedText, false, null)];
            }

            var children = Wrap(raw, post, bringHostFront);
            // Covers both an empty result from Items() and a list that Wrap returned empty.
            if (children.Count == 0)
                children.Add(new MenuAction("項目がありません", false, null));

            top.Add(new MenuAction(section.Title, true, null, Children: children));
        }

        return top;
    }

    /// <summary>
    /// 項目の実行をすべて<c>post</c>でUIスレッドへ戻すよう差し替えた子配列を返す。
    /// 子項目に入れ子の<seealso cref="MenuAction.Children"/>があっても再帰で処理する。
    /// <see cref="MenuAction.ShowsInHostWindow"/>が付いた項目は、実行の直前にホスト窓を前面に出す。
    /// </summary>
    public static List<MenuAction> Wrap(IReadOnlyList<MenuAction> items, Action<Action> post, Action? bringHostFront = null)
    {
        var list = new List<MenuAction>(items.Count);

        foreach (var item in items)
        {
            // 見出し末尾にTab区切りで付いたショートカット表記を落とす。
            var text = StripShortcut(item.Text);

            if (item.IsHeader)
            {
                // Headers inside a section are rebuilt from text and the separator flag only, so
                // any action or children they carried are dropped.
                list.Add(new MenuAction(text, false, null, IsSeparatorBefore: item.IsSeparatorBefore));
                continue;
            }

            Action? invoke = item.Invoke;
            if (invoke != null && item.ShowsInHostWindow && bringHostFront != null)
            {
                // The lambda captures original rather than invoke, because invoke is reassigned to
                // the lambda itself and would otherwise call itself.
                var original = invoke;
                invoke = () =>
                {
                    bringHostFront();
                    original();
                };
            }

            // The with-copy keeps every other field, while hover and context callbacks are cleared
            // so the copy exposes only the posted invoke; both the host-front step and the action
            // run inside post.
            list.Add(item with
            {
                Text = text,
                Invoke = invoke == null ? null : () => post(invoke),
                Children = item.Children is { } c ? Wrap(c, post, bringHostFront) : null,
                HoverChanged = null,
                ContextInvoke = null,
            });
        }

        return list;
    }

    /// <summary>
    /// メニュー用の表示から、Tab以降のショートカット表記を落とす。
    /// </summary>
    internal static string StripShortcut(string text)
    {
        // For example "Open\tCtrl+O" becomes "Open", while text without a tab is returned
        // unchanged.
        var tab = text.IndexOf('\t');
        if (tab < 0) return text;
        return text[..tab];
    }
}
