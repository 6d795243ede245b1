/*
 * Maps the visible text of a menu item to a fixed dotted identifier, so recorded data does not
 * depend on the wording shown on screen. Resolve tries an exact dictionary lookup first. If that
 * fails, it removes a shortcut after a tab, a note after ※ and a parenthesised remark, then looks
 * the label up again. A member-specific label pattern is matched without the dictionary. Anything
 * that still does not match comes back as "unnamed", never null.
 */
using System;
using System.Collections.Generic;

namespace PribeZa;

/// <summary>
/// 画面に出る項目（表示文字列）から安定 ID を引く対応表。表示文字列を変えた項目は対応表も更新する。
/// </summary>
static class TelemetryMenuIds
{
    /// <summary>
    /// Lists only the dictionary values. "tools.sync_peer" and "unnamed", which Resolve can also
    /// return, are not included.
    /// </summary>
    internal static IEnumerable<string> AllIds => Ids.Values;

    /// <summary>
    /// 表示文字列から ID を引く。タブ以降（ショートカット表記）、※ 以降の注記、括弧書きの補足は外して引き直す。
    /// </summary>
    public static string Resolve(string text)
    {
        // Empty or null text gives the same result as text that does not match anything.
        if (string.IsNullOrEmpty(text)) return "unnamed";

        // The part after a tab is treated as the shortcut and removed. For example, "コピー\tCtrl+C"
        // becomes "コピー", which is found directly.
        int tab = text.IndexOf('\t');
        string label = tab < 0 ? text : text.Substring(0, tab);
        if (Ids.TryGetValue(label, out var id)) return id;

        // The note index must be greater than zero, so text that starts with ※ skips this step.
        // The label is cut before the mark, trailing spaces are removed, and the lookup runs
        // again.
        int note = label.IndexOf('※');
        if (note > 0 && Ids.TryGetValue(label.Substring(0, note).TrimEnd(), out id)) return id;

        // Labels that embed a member name between the brackets can't be listed in the table, so
        // the fixed prefix and suffix are matched with ordinal comparison and all such labels map
        // to one identifier.
        if (label.StartsWith("メンバー「", StringComparison.Ordinal) && label.EndsWith("」を基準", StringComparison.Ordinal))
            return "tools.sync_peer";

        // A half-width paren that follows a space is checked first, and the full-width paren only
        // when that is absent. For example, "声を送る (ステレオ)" is cut to "声を送る" and resolves to
        // "audio.send_voice". Labels whose own key contains a paren, such as "リバーブ (ECHO)", are
        // already caught by the exact lookup above.
        int paren = label.IndexOf(" (", StringComparison.Ordinal);
        if (paren < 0) paren = label.IndexOf('（');
        if (paren > 0 && Ids.TryGetValue(label.Substring(0, paren).TrimEnd(), out id)) return id;

        // Text that no step matches is recorded under this shared fallback identifier.
        return "unnamed";
    }

    /// <summary>
    /// Keys use the default string comparer, which is ordinal and case-sensitive, so a label must
    /// match exactly, including any trailing "..." and whether the space or paren is half-width or
    /// full-width. One display string has one entry, so identical text in different menus, such as
    /// "閉じる", always resolves to the same identifier. The section comments only group the entries.
    /// The identifier prefix comes from each value, so an entry can sit under one heading with
    /// another prefix, such as the screenshot item filed under 配信. A display text changed on screen
    /// without its key falls back to "unnamed" unless one of the stripping steps in Resolve still
    /// finds it.
    /// </summary>
    static readonly Dictionary<string, string> Ids = new()
    {
        // --- ルーム ---
        ["ルーム詳細..."] = "room.details",
        ["メンバーを招待..."] = "room.invite",
        ["招待リンクをコピー"] = "room.copy_invite",
        ["ルーム名をコピー"] = "room.copy_name",
        ["他のルームを選ぶ"] = "room.leave",
        ["アプリを終了"] = "room.quit",

        // --- 音声 ---
        ["マイクをミュート"] = "audio.mute",
        ["リバーブ (ECHO)"] = "audio.reverb",
        ["マイクFx..."] = "audio.mic_fx",
        ["声を送る"] = "audio.send_voice",
        ["ステレオ"] = "audio.send_stereo",
        ["モノラル"] = "audio.send_mono",
        ["送信の出力Fx..."] = "audio.send_fx",
        ["モニター出力"] = "audio.monitor_out",
        ["モニターの出力Fx..."] = "audio.monitor_fx",
        ["配信出力"] = "audio.broadcast_out",
        ["配信・録音の出力Fx..."] = "audio.broadcast_fx",
        ["部屋の響き..."] = "audio.room_reverb",
        ["左右に広げる"] = "audio.pan_spread",
        ["全員を中央に戻す"] = "audio.pan_center",
        ["声のタイミングを揃える...(SyncMon)"] = "audio.syncmon",
        ["声のタイミング補正なし"] = "audio.sync_off",
        ["自分の声を基準にする"] = "audio.sync_self_mic",
        ["自分のBGMを基準にする"] = "audio.sync_self_bgm",

        // --- 演奏 ---
        ["BGM プレイヤー..."] = "play.bgm",
        ["メトロノーム..."] = "play.metronome",
        ["効果音パッド..."] = "play.sfx_pad",

        // --- 録音 ---
        ["録音を開始／停止"] = "record.toggle",
        ["直近の録音を再生"] = "record.play_last",
        ["直近の録音の名前を変更..."] = "record.rename_last",
        ["保存先フォルダを開く"] = "record.open_folder",
        ["メンバー別に録音 (マルチトラック)"] = "record.multitrack",
        ["自動"] = "record.source_auto",
        ["モニター側"] = "record.source_monitor",
        ["配信側"] = "record.source_broadcast",

        // --- メンバー（右クリック） ---
        ["自己診断"] = "member.self_diag",
        ["マイク遅延設定..."] = "member.mic_offset",
        ["通信状態を診断"] = "member.remote_diag",
        ["遅延・音質の調整..."] = "member.buffer",
        ["通信バッファ設定..."] = "member.buffer_settings",
        ["通信状態アナライザー..."] = "member.stats",
        ["メンバーFx..."] = "member.fx",

        // --- 権限（host / mod） ---
        ["切断のみ"] = "member.kick",
        ["5分 ban"] = "member.ban_5m",
        ["1時間 ban"] = "member.ban_1h",
        ["恒久 ban"] = "member.ban_perm",

        // --- 便利メニュー ---
        ["ワールドを開く..."] = "tools.world",
        ["全メンバーのワールドを開く"] = "tools.world_all",
        ["新規メンバーのワールドを自動で開く"] = "tools.world_auto",
        ["ワールドを終了 (全員)..."] = "tools.world_end_all",
        ["使わない"] = "tools.sync_off",
        ["自分のマイク音声を基準"] = "tools.sync_self_mic",
        ["自分の BGM を基準"] = "tools.sync_self_bgm",
        ["BGM を再生している人に自動"] = "tools.sync_auto_bgm",
        ["SyncMonでタイミングを揃える..."] = "tools.syncmon",
        ["マイク遅延自動計測..."] = "tools.mic_measure",
        ["自己診断をアップロード..."] = "tools.diag_upload",
        ["定規"] = "tools.ruler",
        ["通信の統計 (Debug)..."] = "tools.debug",
        ["ダミーメンバーを追加"] = "tools.dummy",
        ["設定..."] = "tools.settings",
        ["アバター表示"] = "tools.avatar",
        ["クイック操作パネル..."] = "tools.quick_panel",

        // --- 表示 ---
        ["マイクFxストリップ"] = "view.mic_fx_strip",
        ["ウィンドウをまとめて前面に出す"] = "view.group_windows",
        ["メニューを常に表示"] = "view.menu_always",

        // --- ヘルプ ---
        ["やりたいことから探す"] = "help.guide_goal",
        ["今の音の行き先を確認する"] = "help.guide_route",
        ["音の困りごとを解決する"] = "help.guide_trouble",
        ["キー操作一覧"] = "help.shortcuts",
        ["困ったことを知らせる..."] = "help.stuck",
        ["障害報告とお問い合わせ..."] = "help.report",
        ["バージョン情報"] = "help.version",
        ["アップデート確認"] = "help.update",
        ["クレジット (ライセンス)"] = "help.credits",
        ["総合マニュアル"] = "help.manual",
        ["目的別ガイド（目次）"] = "help.manual_guides",
        ["最初のインストールとセットアップ"] = "help.manual_setup",
        ["とりあえず一人で使う"] = "help.manual_solo",
        ["OBSなどで配信・録音する"] = "help.manual_streaming",
        ["友達を招待してセッションする"] = "help.manual_invite",
        ["公開ルームを作る"] = "help.manual_public_room",
        ["SYNCでタイミングを揃える"] = "help.manual_sync",
        ["Webサイトトップ"] = "help.site_top",

        // --- ワールド ---
        ["ワールド選択..."] = "world.select",
        ["ワールドを選ぶ"] = "world.choose",
        ["新規作成..."] = "world.new",
        ["名前変更..."] = "world.rename",
        ["いますぐ保存"] = "world.save_now",
        ["閉じる"] = "world.close",
        ["エクスポート"] = "world.export",

        // --- 配信 ---
        ["配信モード"] = "broadcast.mode",
        ["配信パネル表示"] = "broadcast.panel_toggle",
        ["配信パネルを開く"] = "broadcast.panel_open",
        ["Spout 出力"] = "broadcast.spout",
        ["Spout 出力にも拡大・縮小を反映 (この PC)"] = "broadcast.spout_zoom",
        ["シーンの順番変更..."] = "broadcast.scene_order",
        ["保存と配信モードを再確認"] = "broadcast.recheck",
        ["スクリーンショット"] = "view.screenshot",

        // --- 編集・選択・グループ ---
        ["コピー"] = "edit.copy",
        ["貼り付け"] = "edit.paste",
        ["複製"] = "edit.duplicate",
        ["削除"] = "edit.delete",
        ["一つ戻る"] = "edit.undo",
        ["選択解除"] = "select.clear",
        ["複数選択"] = "select.multi",
        ["メンバーを複数選択"] = "select.members",
        ["選択中を新規グループに..."] = "group.new",
        ["選択中をグループから解除"] = "group.remove",
        ["グループ解除"] = "group.ungroup",
        ["表示グループ"] = "group.visible",
        ["ロック"] = "item.lock",
        ["非表示"] = "item.hide",

        // --- 重なり順・配置 ---
        ["前面へ"] = "order.forward",
        ["背面へ"] = "order.backward",
        ["最前面へ"] = "order.front",
        ["最背面へ"] = "order.back",
        ["位置とサイズ..."] = "layout.transform",
        ["既定サイズに戻す"] = "layout.default_size",
        ["初期位置に戻す"] = "layout.reset_position",
        ["画面全体に広げる"] = "layout.fill",
        ["左右反転"] = "layout.flip_h",
        ["上下反転"] = "layout.flip_v",
        ["右に90°回転"] = "layout.rotate_right",
        ["左に90°回転"] = "layout.rotate_left",
        ["回転をリセット"] = "layout.rotate_reset",
        ["整列"] = "layout.align",
        ["左端"] = "align.left",
        ["右端"] = "align.right",
        ["上端"] = "align.top",
        ["下端"] = "align.bottom",
        ["左右中央"] = "align.center_h",
        ["上下中央"] = "align.center_v",
        ["均等配置（余白を揃える）"] = "align.distribute",
        ["横方向"] = "align.horizontal",
        ["縦方向"] = "align.vertical",
        ["レイアウト支援"] = "layout.assist",
        ["グリッドを表示"] = "layout.grid_show",
        ["グリッドに吸着"] = "layout.grid_snap",
        ["グリッド間隔"] = "layout.grid_size",
        ["中央ガイドを表示"] = "layout.center_guide",
        ["セーフエリアを表示"] = "layout.safe_area",

        // --- 表示倍率・表示切替 ---
        ["拡大"] = "view.zoom_in",
        ["縮小"] = "view.zoom_out",
        ["表示を元に戻す"] = "view.zoom_reset",
        ["ステータス・操作説明を表示"] = "view.status",
        ["アバターを表示"] = "view.avatars",
        ["クライアント領域だけを表示"] = "view.client_only",
        ["最前面に固定 (ピン留め)"] = "view.pin",
        ["メニューバーのピン"] = "view.pin_bar",

        // --- アイテム・画像 ---
        ["アイテム追加..."] = "item.add",
        ["アイテムを追加"] = "item.add_menu",
        ["アイテム一覧..."] = "item.list",
        ["アイテム一覧から選ぶ..."] = "item.catalog",
        ["アイテム・画像一覧..."] = "item.image_list",
        ["アイテム設定..."] = "item.settings",
        ["文字を編集"] = "item.edit_text",
        ["ミュート"] = "sound.mute",
        ["音量指定"] = "sound.volume",
        ["素材を取り直す"] = "item.refetch",
        ["画像を追加..."] = "image.add",
        ["画像を配置..."] = "image.place",
        ["画像一覧..."] = "image.list",
        ["画像として保存..."] = "image.save",
        ["背景変更..."] = "background.change",
        ["次の画像"] = "slideshow.next",
        ["前の画像"] = "slideshow.prev",

        // --- アバター ---
        ["エモート..."] = "avatar.emote",
        ["VRM を登録して使う..."] = "avatar.vrm_register",
        ["VRM をやめる"] = "avatar.vrm_clear",
        ["名前の出し方"] = "avatar.name_style",

        // --- ワールドのヘルプ ---
        ["操作説明ガイド"] = "help.world_ops",
        ["ワールドの使い方"] = "help.world_guide",
        ["ショートカット"] = "help.world_shortcuts",

        // --- ゲーム・音楽・お楽しみ ---
        ["サイコロを振る"] = "game.dice",
        ["同時に振る"] = "game.dice_together",
        ["ルーレットを回す"] = "game.roulette",
        ["早押しをリセット"] = "game.buzzer_reset",
        ["ゲームをリセット"] = "game.reset",
        ["盤面をリセット"] = "game.board_reset",
        ["すべてめくる"] = "game.reveal_all",
        ["カウントリセット"] = "game.count_reset",
        ["カウンターリセット"] = "game.counter_reset",
        ["削った跡を戻す"] = "game.scratch_reset",
        ["録音を消す"] = "game.clear_recording",
        ["MMLをクリップボードへコピー"] = "music.copy_mml",
        ["MIDIとして保存..."] = "music.save_midi",
        ["乾杯！"] = "fun.cheers",
        ["飲む"] = "fun.drink",
        ["ノリノリ"] = "fun.groove",
    };
}
