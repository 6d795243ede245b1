/*
 * Draws the world scene's YouTube overlay items into a Win2D drawing session: the live chat feed,
 * a single comment card, the comment-rain item's label and the commenters roster (the list mode is
 * drawn here; credits and fit are dispatched to other methods). Each draw method fills a rounded
 * background and shows a centred note when there is nothing to list. Otherwise it builds text
 * layouts through the shared text layout cache, and compares textLayoutMissCount before and after
 * each build to count new layouts against a per-frame budget. That budget resets whenever
 * textLayoutFrame moves on. Small per-item dictionaries keep header strings, inline text, layout
 * widths and credit timing, and each is cleared wholesale when it reaches its cap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Text;
using Windows.Foundation;
using Windows.UI;

namespace PribeZa;

internal sealed partial class WorldSceneRenderer : IDisposable
{
	/// <summary>
	/// Stacks the feed's comments from the bottom of the item upward, newest first, until the box
	/// is full, a comment has expired, or the per-frame layout budget stops it. Per-comment layouts
	/// are keyed by message id and name style, so a comment already seen is drawn from the cache on
	/// later frames.
	/// </summary>
	void DrawYouTubeChat(CanvasDrawingSession drawing, WorldYouTubeChatItemState item, long unixNowMs)
	{
		// The budget counter is shared by every chat and comment item drawn in the same frame; it
		// resets only when a new text layout frame begins.
		if (youTubeLayoutFrame != textLayoutFrame)
		{
			youTubeLayoutFrame = textLayoutFrame;
			youTubeLayoutsThisFrame = 0;
		}
		Rect rect = new(item.X, item.Y, Math.Max(1, item.Width), Math.Max(1, item.Height));
		// The corner radius is 4% of the shorter side, clamped to 4..16; for example, a 300x200
		// item gets min(300,200)*0.04 = 8.
		float corner = (float)Math.Clamp(Math.Min(rect.Width, rect.Height) * 0.04, 4, 16);
		drawing.FillRoundedRectangle(rect, corner, corner, ToColor(item.BackgroundColor));

		float fontSize = Math.Clamp(item.FontSize, 10, 96);
		// The padding is 4% of the width, capped at 14: a 200px-wide item gets 8, and anything
		// 350px or wider gets 14.
		double pad = Math.Min(14, rect.Width * 0.04);
		double textTop = rect.Y + pad * 0.6;
		string source = youTubeWorld!.SourceFor(item.Options.Source);
		bool configured = source.Length > 0;
		// A hidden or unconfigured item never asks the feed for a snapshot; it uses the empty
		// snapshot so the header and note logic below still have something to read.
		YouTubeChatSnapshot snapshot = item.Hidden || !configured
			? YouTubeChatSnapshot.Empty
			: YouTubeChatSource!(source, item.Options.View);

		if (item.ShowHeader)
		{
			// The header row is the header font's line height plus 6px, but never taller than the
			// item itself.
			double headerHeight = Math.Min(rect.Height, fontSize * 1.25 + 6);
			Rect headerRect = new(rect.X + pad, rect.Y + 2, Math.Max(1, rect.Width - pad * 2), headerHeight);
			CanvasTextLayout header = GetTrimmedSingleLineTextLayout(drawing,
				new TextLayoutKey("yt-chat-head", item.ItemId, 0),
				YouTubeHeaderText(item, snapshot),
				new Rect(0, 0, headerRect.Width, headerHeight),
				item.FontFamily, fontSize * 0.8f, WorldItemFontWeight.Bold, item.FontStyle,
				CanvasHorizontalAlignment.Left);
			drawing.DrawTextLayout(header, (float)headerRect.X, (float)headerRect.Y, Fade(ToColor(item.TextColor), 0.75f));
			// The list area then starts just under the header instead of at the top padding.
			textTop = rect.Y + headerHeight + 2;
		}

		// The list box is inset by the padding on both sides and stops 0.6 of the padding above
		// the item's bottom; its height floors at 0, so the check below can bail out.
		Rect box = new(rect.X + pad, textTop, Math.Max(1, rect.Width - pad * 2),
			Math.Max(0, rect.Bottom - textTop - pad * 0.6));
		if (box.Height < 1) return;
		// The overlay's whole result is decided first: a frame that shows nothing makes
		// no text layout, and one that shows a note makes only the note.
		string? note = item.Hidden ? "チャットを隠しています"
				: !configured ? "ワールド設定で配信のページかチャンネルの URL を入れてください"
				: null;
		// Lines are only fetched when no note has been chosen, so a hidden or unconfigured item
		// does no per-comment work.
		YouTubeChatLines lines = note == null ? YouTubeLinesFor(item, snapshot) : default;
		if (note == null && lines.Lines.Count == 0)
		{
			// A live feed with nothing in it yet says so; otherwise the feed's own status is shown.
			note = snapshot.Status == YouTubeFeedStatus.Live ? "コメントを待っています" : snapshot.StatusText;
		}
		if (note != null)
		{
			// An empty status text draws nothing at all, not even an empty note layout.
			if (note.Length == 0) return;
			CanvasTextLayout noticeLayout = GetWrappedTextLayout(drawing,
				new TextLayoutKey("yt-chat-note", item.ItemId, 0), note,
				new Rect(0, 0, box.Width, box.Height), item.FontFamily, fontSize * 0.85f, item.FontWeight, item.FontStyle,
				CanvasWordWrapping.Wrap, CanvasHorizontalAlignment.Center,
				CanvasVerticalAlignment.Center, false);
			using WorldRectClip noticeClip = BeginTextClip(drawing, box);
			drawing.DrawTextLayout(noticeLayout, (float)box.X, (float)box.Y, Fade(ToColor(item.TextColor), 0.6f));
			return;
		}
		// The width comes from HoldLayoutText, keyed by the item, rather than straight from
		// box.Width; the text width below is derived from it.
		var speed = HoldLayoutText(item.ItemId, fontSize, box.Width, box.Height, NowMsForHold());
		// Above: the name gets its own line over the body. Otherwise name and body share one layout.
		bool above = item.Layout == YouTubeChatLayout.NameAbove;
		float nameSize = Math.Max(6, fontSize * item.NameScale / 100f);
		double nameHold = Math.Ceiling(nameSize * LayoutTextMaxStretch);
		// The name's row is as tall as its own layout asks for: at LayoutTextMaxStretch a 20px name asks for 29px.
		double iconSize = !item.ShowIcons ? 0
			: Math.Round(Math.Clamp(above ? nameHold + fontSize * 1.25 : fontSize * LayoutTextMaxStretch, 12d, 128d));
		double gap = iconSize > 0 ? Math.Max(4, fontSize * 0.35) : 0;
		double textX = box.X + iconSize + gap;
		// The text column starts after the icon and its gap, and is never narrower than 20px even
		// when the icon leaves less room.
		double textWidth = Math.Max(20, speed.Width - iconSize - gap);
		// Any change to name scale, name colour or layout mode gives a new style hash and
		// therefore a new cache key, so a layout formatted under old settings is never reused.
		int nameStyle = HashCode.Combine(item.NameScale, item.NameColor.A, item.NameColor.R, item.NameColor.G, item.NameColor.B, above);
		Color textColor = ToColor(item.TextColor);
		Color nameColor = ToColor(item.NameColor);
		double gapPx = Math.Max(2, fontSize * 0.28);
		// The cursor is the bottom edge of the next comment to place; it moves up by each
		// comment's height plus gapPx.
		double cursor = box.Bottom;
		using (WorldRectClip clip = BeginTextClip(drawing, box))
		{
			// Lines are ordered oldest first, so walking backward puts the newest comment at the
			// bottom. The loop ends once the cursor reaches the box top, even if older lines
			// remain.
			for (int i = lines.Lines.Count - 1; i >= 0 && cursor > box.Y; i--)
			{
				(YouTubeChatMessage message, string name, string inlineBody, string inlineName) = lines.Lines[i];
				// ExpireSeconds is in seconds and the timestamps are Unix milliseconds; for
				// example, 30 seconds means a comment received 30000 ms or more ago stops the
				// loop. A ReceivedMs of 0 never expires.
				if (item.ExpireEnabled && message.ReceivedMs > 0 && unixNowMs - message.ReceivedMs >= item.ExpireSeconds * 1000L)
					break; // older ones have expired too
				// Past two new layouts a frame, drawing stops at the first comment without one;
				// it is built on a later frame.
				if (youTubeLayoutsThisFrame >= 2 && !HasYouTubeLayout(message.Id, nameStyle)) break;
				// Any growth in the miss count across the calls below means at least one layout
				// for this comment was built this frame rather than taken from the cache.
				long missesBefore = textLayoutMissCount;
				CanvasTextLayout? nameLayout = null;
				CanvasTextLayout bodyLayout;
				double messageHeight;
				if (above)
				{
					if (name.Length > 0)
						nameLayout = GetTrimmedSingleLineTextLayout(drawing, new TextLayoutKey("yt-chat-name", message.Id, nameStyle),
							name, new Rect(0, 0, textWidth, nameHold), item.FontFamily, nameSize, item.FontWeight, item.FontStyle,
							CanvasHorizontalAlignment.Left);
					bodyLayout = GetWrappedTextLayout(drawing, new TextLayoutKey("yt-chat", message.Id, nameStyle),
						inlineBody, new Rect(0, 0, textWidth, fontSize * 12), item.FontFamily, fontSize, item.FontWeight, item.FontStyle,
						CanvasWordWrapping.Wrap, CanvasHorizontalAlignment.Left, CanvasVerticalAlignment.Top, false);
					// The name row takes the full nameHold height whether or not the trimmed name
					// needs it, so every name-above comment gets the same name spacing.
					messageHeight = (nameLayout != null ? nameHold : 0) + YouTubeLayoutHeight(bodyLayout);
				}
				else
				{
					bodyLayout = GetWrappedTextLayout(drawing, new TextLayoutKey("yt-chat", message.Id, nameStyle),
						inlineName, new Rect(0, 0, textWidth, fontSize * 12), item.FontFamily, fontSize, item.FontWeight, item.FontStyle,
						CanvasWordWrapping.Wrap, CanvasHorizontalAlignment.Left, CanvasVerticalAlignment.Top, false);
					// Only a freshly built layout needs the name's own size and colour; a cached one keeps them.
					if (textLayoutMissCount != missesBefore && name.Length > 0 && name.Length <= inlineName.Length)
					{
						bodyLayout.SetFontSize(0, name.Length, nameSize);
						bodyLayout.SetColor(0, name.Length, nameColor);
					}
					messageHeight = YouTubeLayoutHeight(bodyLayout);
				}
				// A comment counts once against the budget even if both its name layout and its
				// body layout were new.
				if (textLayoutMissCount != missesBefore) youTubeLayoutsThisFrame++;
				// A zero-height layout takes no room and no gap; the cursor stays where it was.
				if (messageHeight <= 0) continue;
				// A row is at least as tall as its icon, so a one-line comment beside a large icon
				// still reserves the icon's height.
				double height = Math.Max(messageHeight, iconSize);
				cursor -= height;
				YouTubeChatKind kind = message.Kind;
				if (kind is YouTubeChatKind.SuperChat or YouTubeChatKind.SuperSticker or YouTubeChatKind.Membership or YouTubeChatKind.Gift)
				{
					// A nonzero AccentArgb supplies the red, green and blue bytes from its low 24
					// bits, and the alpha is fixed at 0xD0. Without an accent, memberships and the
					// other paid kinds each get a fixed fallback colour.
					Color frame = message.AccentArgb != 0
						? Color.FromArgb(0xD0, (byte)(message.AccentArgb >> 16), (byte)(message.AccentArgb >> 8), (byte)message.AccentArgb)
						: message.Kind == YouTubeChatKind.Membership
							? Color.FromArgb(0xC0, 0x0F, 0x9D, 0x58)
							: Color.FromArgb(0xC0, 0xE6, 0x2B, 0x1E);
					// The highlight reaches 4px beyond the box on each side and 2px above and
					// below the row, so it frames the icon and the text together.
					var stripe = new Rect(box.X - 4, cursor - 2, box.Width + 8, height + 4);
					drawing.FillRoundedRectangle(stripe, 6, 6, frame);
				}
				if (iconSize > 0)
				{
					CanvasBitmap? bitmap = YouTubeIcon(message.AuthorPhotoUrl);
					if (bitmap != null) drawing.DrawImage(bitmap, new Rect(box.X, cursor, iconSize, iconSize));
				}
				// The text sits in the middle of the icon's height.
				double top = cursor + Math.Max(0, (iconSize - messageHeight) / 2);
				if (nameLayout != null)
				{
					DrawFontTextLayout(drawing, nameLayout, (float)textX, (float)top, nameColor, item);
					top += nameHold;
				}
				DrawFontTextLayout(drawing, bodyLayout, (float)textX, (float)top, textColor, item);
				// The gap is taken after the comment is drawn, so it separates this comment from
				// the older one placed above it.
				cursor -= gapPx;
			}
		}
	}

	// Whether this comment already has a chat layout in the cache.
	bool HasYouTubeLayout(string messageId, int style)
		=> textLayoutCache.TryGetValue(new TextLayoutKey("yt-chat", messageId, style), out List<CachedTextLayout>? list)
			&& list.Count > 0;

	/// <summary>
	/// Environment.TickCount64 counts milliseconds since system start and is not affected by
	/// wall-clock changes.
	/// </summary>
	static long NowMsForHold() => Environment.TickCount64;
	internal Func<long> UnixClockForTest { get; set; } = () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

	/// <summary>
	/// Builds the chat header as "header (status)", or the bare header when status display is off
	/// or the status has no word. A hidden item always gets the hidden word, whatever its status.
	/// </summary>
	string YouTubeHeaderText(WorldYouTubeChatItemState item, YouTubeChatSnapshot snapshot)
	{
		string header = item.HeaderText.Length > 0 ? item.HeaderText : "YouTube チャット";
		// Only the status word changes, so the join is rare; the hidden flag is
		// pinned so a setting changed between frames still lands.
		if (youTubeChatHeaders.TryGetValue(item.ItemId, out (string header, bool showStatus, bool hidden, YouTubeFeedStatus status, string text) kept)
			&& kept.header == header && kept.showStatus == item.HeaderStatus && kept.hidden == item.Hidden
			&& kept.status == snapshot.Status) return kept.text;
		string? tail = item.Hidden ? "隠しています"
			: !item.HeaderStatus ? null
			: snapshot.Status switch
			{
				YouTubeFeedStatus.Starting => "読み込み中",
				YouTubeFeedStatus.NotLive => "配信していません",
				YouTubeFeedStatus.Ended => "配信が終わりました",
				YouTubeFeedStatus.Disabled => "停止中",
				YouTubeFeedStatus.Error => "読めません",
				_ => null
			};
		// For example, a custom header "Live" with NotLive status and HeaderStatus on becomes
		// "Live (" plus the not-live word plus ")".
		string result = tail == null ? header : $"{header} ({tail})";
		// Reaching 64 entries clears the whole dictionary; every item still on screen rebuilds its
		// header once on the next draw.
		if (youTubeChatHeaders.Count >= 64) youTubeChatHeaders.Clear();
		youTubeChatHeaders[item.ItemId] = (header, item.HeaderStatus, item.Hidden, snapshot.Status, result);
		return result;
	}

	// Cached per layout: each read crosses into Win2D. Clearing at a cap just means
	// the entries still in play are read again.
	double YouTubeLayoutWidth(CanvasTextLayout layout)
	{
		// Layout objects are the keys, so a layout rebuilt by the cache is measured again the next
		// time it is asked for.
		if (youTubeLayoutWidths.TryGetValue(layout, out double width)) return width;
		if (youTubeLayoutWidths.Count > 4000) youTubeLayoutWidths.Clear();
		// A failed read is stored as width 0 and is not retried while that entry stays cached.
		try { width = layout.LayoutBounds.Width; }
		catch { width = 0; }
		youTubeLayoutWidths[layout] = width;
		return width;
	}

	// The name and the body as one line, rebuilt only when either of them changes.
	string YouTubeCommentInlineText(WorldYouTubeCommentItemState item, string name, string body)
	{
		// With no name, the body is returned as is and nothing is cached.
		if (name.Length == 0) return body;
		if (youTubeCommentInline.TryGetValue(item.ItemId, out (string name, string body, string inline) kept)
			&& kept.name == name && kept.body == body) return kept.inline;
		if (youTubeCommentInline.Count >= 256) youTubeCommentInline.Clear();
		// Two spaces separate the name from the body. The name must stay a prefix of this string,
		// because the name's font size and colour are applied to the range from index 0 to the
		// name's length.
		string inline = $"{name}  {body}";
		youTubeCommentInline[item.ItemId] = (name, body, inline);
		return inline;
	}

	/// <summary>
	/// Draws one comment as a centred block of icon plus text. The block is scaled down as a whole
	/// when it is wider or taller than the padded box, but is never enlarged.
	/// </summary>
	void DrawYouTubeComment(CanvasDrawingSession drawing, WorldYouTubeCommentItemState item, long unixNowMs)
	{
		if (youTubeLayoutFrame != textLayoutFrame)
		{
			youTubeLayoutFrame = textLayoutFrame;
			youTubeLayoutsThisFrame = 0;
		}
		Rect rect = new(item.X, item.Y, Math.Max(1, item.Width), Math.Max(1, item.Height));
		drawing.FillRoundedRectangle(rect, 16, 16, ToColor(item.BackgroundColor));
		if (item.BorderEnabled && item.BorderThickness > 0 && item.BorderColor.A > 0)
		{
			// DrawRoundedRectangle strokes on the geometry, so half of it falls outside;
			// indenting by half keeps the whole width inside the item and lines the
			// stroke's outer edge up with the fill's corners.
			float half = item.BorderThickness / 2;
			Rect frameRect = new(rect.X + half, rect.Y + half, Math.Max(1, rect.Width - half * 2), Math.Max(1, rect.Height - half * 2));
			float radius = (float)Math.Max(0, 16 - half);
			drawing.DrawRoundedRectangle(frameRect, radius, radius, ToColor(item.BorderColor), item.BorderThickness);
		}
		string author = item.ShowNames ? item.Author : "";
		string body = item.Content;
		if (body.Length == 0 && author.Length == 0) return;
		// The text box is inset 18px horizontally and 12px vertically from the card.
		Rect box = new(rect.X + 18, rect.Y + 12, Math.Max(1, rect.Width - 36), Math.Max(1, rect.Height - 24.0));
		float fontSize = Math.Clamp(item.FontSize, 8, 512);
		// Name-above mode needs an author; with names hidden the author is empty, and the comment
		// falls back to the inline layout.
		bool above = item.Layout == YouTubeChatLayout.NameAbove && author.Length > 0;
		float nameSize = YouTubeNameStyle.NameSize(item, fontSize);
		double nameHold = YouTubeNameStyle.NameBox(nameSize);
		// The icon is dropped when the comment has no photo URL, so the text is not pushed right
		// by an empty slot.
		double iconSize = !item.ShowIcons || item.AuthorPhotoUrl.Length == 0 ? 0
			: YouTubeNameStyle.IconSize(item, fontSize);
		double gap = YouTubeNameStyle.IconGap(iconSize, fontSize);
		var speed = HoldLayoutText(item.ItemId, fontSize, box.Width, box.Height, unixNowMs);
		double textWidth = Math.Max(20, speed.Width - iconSize - gap);
		// The wrap flag is part of the style key, so switching it builds fresh layouts instead of
		// reusing ones made at the other width.
		int nameStyle = HashCode.Combine(YouTubeNameStyle.Key(item), item.Wrap);
		var wrap = item.Wrap ? CanvasWordWrapping.Wrap : CanvasWordWrapping.NoWrap;
		// Without wrapping, the layout is made wide enough for the whole text on one line: about
		// 1.2 font sizes per character, at least 8 characters, capped at 65536. For example, font
		// 20 with a 10-character body and a 6-character author gives 20 * 20 * 1.2 = 480.
		double bodyWidth = item.Wrap ? textWidth : Math.Min(65536, fontSize * Math.Max(8, body.Length + author.Length + 4) * 1.2);
		Color textColor = ToColor(item.TextColor);
		Color nameColor = ToColor(item.NameColor);
		// A single miss snapshot covers both branches; a new layout in either one counts once
		// against the frame budget below.
		long missesBefore = textLayoutMissCount;
		CanvasTextLayout? nameLayout = null;
		CanvasTextLayout bodyLayout;
		double textHeight, textWidthMeasure;
		if (above)
		{
			nameLayout = GetTrimmedSingleLineTextLayout(drawing,
				new TextLayoutKey("yt-comment-name", item.ItemId, nameStyle), author,
				new Rect(0, 0, Math.Max(textWidth, 20), nameHold), item.FontFamily, nameSize, item.FontWeight, item.FontStyle,
				CanvasHorizontalAlignment.Left);
			bodyLayout = GetWrappedTextLayout(drawing, new TextLayoutKey("yt-comment", item.ItemId, nameStyle), body,
				new Rect(0, 0, bodyWidth, fontSize * 40), item.FontFamily, fontSize, item.FontWeight, item.FontStyle,
				wrap, CanvasHorizontalAlignment.Left, CanvasVerticalAlignment.Top, false);
			textHeight = nameHold + YouTubeLayoutHeight(bodyLayout);
			textWidthMeasure = Math.Max(YouTubeLayoutWidth(nameLayout), YouTubeLayoutWidth(bodyLayout));
		}
		else
		{
		// One layout for name and body, measured once.
		string inline = YouTubeCommentInlineText(item, author, body);
		bodyLayout = GetWrappedTextLayout(drawing, new TextLayoutKey("yt-comment", item.ItemId, nameStyle), inline,
			new Rect(0, 0, bodyWidth, fontSize * 40), item.FontFamily, fontSize, item.FontWeight, item.FontStyle,
			wrap, CanvasHorizontalAlignment.Left, CanvasVerticalAlignment.Top, false);
		if (textLayoutMissCount != missesBefore && author.Length > 0 && author.Length <= inline.Length)
		{
			// A freshly built layout carries no per-range formatting from the last one.
			bodyLayout.SetFontSize(0, author.Length, nameSize);
			bodyLayout.SetColor(0, author.Length, nameColor);
		}
		textHeight = YouTubeLayoutHeight(bodyLayout);
		textWidthMeasure = YouTubeLayoutWidth(bodyLayout);
		}
		if (textLayoutMissCount != missesBefore) youTubeLayoutsThisFrame++;
		if (textHeight <= 0) return;
		double contentWidth = iconSize + gap + textWidthMeasure;
		double blockHeight = Math.Max(textHeight, iconSize);
		// The scale fits both width and height and is capped at 1. For example, a 400x100 box
		// holding 800x50 content gives min(1, 0.5, 2) = 0.5.
		double blockScale = Math.Min(1, Math.Min(box.Width / Math.Max(1, contentWidth), box.Height / Math.Max(1, blockHeight)));
		double blockX = box.X + (box.Width - contentWidth * blockScale) / 2;
		double blockY = box.Y + (box.Height - blockHeight * blockScale) / 2;
		Matrix3x2 oldTransform = default;
		double drawX = blockX, drawY = blockY;
		// Near-1 scales skip the transform, leaving the block drawn at its centred position in
		// untransformed coordinates.
		if (blockScale < 0.999)
		{
			oldTransform = drawing.Transform;
			// The block is scaled about its own origin, then moved to its centred spot, and then
			// composed with the existing transform. This keeps the item's own placement, and
			// drawing happens at 0,0 in the scaled space.
			drawing.Transform = Matrix3x2.CreateScale((float)blockScale) * Matrix3x2.CreateTranslation((float)blockX, (float)blockY) * oldTransform;
			drawX = drawY = 0;
		}
		if (iconSize > 0)
		{
			CanvasBitmap? bitmap = YouTubeIcon(item.AuthorPhotoUrl);
			if (bitmap != null) drawing.DrawImage(bitmap, new Rect(drawX, drawY + Math.Max(0, (blockHeight - iconSize) / 2), iconSize, iconSize));
		}
		double textX = drawX + iconSize + gap;
		double top = drawY + Math.Max(0, (iconSize - textHeight) / 2);
		if (nameLayout != null)
		{
			DrawFontTextLayout(drawing, nameLayout, (float)textX, (float)top, nameColor, item);
			top += nameHold;
		}
		DrawFontTextLayout(drawing, bodyLayout, (float)textX, (float)top, textColor, item);
		// The caller's transform is put back only when it was replaced above.
		if (blockScale < 0.999) drawing.Transform = oldTransform;
	}

	/// <summary>
	/// Draws only the rain item's label, fitted to one line. The label is chosen in order: paused,
	/// then no source configured, then the item's local status, then the default prompt.
	/// </summary>
	void DrawYouTubeRain(CanvasDrawingSession drawing, WorldYouTubeCommentRainItemState item)
	{
		Rect rect = new(item.X, item.Y, Math.Max(1, item.Width), Math.Max(1, item.Height));
		float corner = (float)Math.Clamp(Math.Min(rect.Width, rect.Height) * 0.12, 4, 16);
		drawing.FillRoundedRectangle(rect, corner, corner, ToColor(item.BackgroundColor));

		double pad = Math.Min(12, rect.Width * 0.04);
		Rect box = new(rect.X + pad, rect.Y, Math.Max(1, rect.Width - pad * 2), rect.Height);
		string text = item.Paused ? "☂ YouTube コメント (止めています)"
			: youTubeWorld!.SourceFor(item.Options.Source).Length == 0 ? "☂ YouTube コメント (ワールド設定で URL を入れる)"
			: item.LocalStatus.Length > 0 ? item.LocalStatus
			: "☂ YouTube コメントを降らせる";
		// The font size follows the item's height: for example, 100px tall gives 36, clamped to
		// 10..60.
		float fontSize = (float)Math.Clamp(rect.Height * 0.36, 10, 60);
		CanvasTextLayout layout = GetFittedSingleLineTextLayout(drawing,
			new TextLayoutKey("yt-rain", item.ItemId, 0), text,
			new Rect(0, 0, box.Width, box.Height), item.FontFamily, fontSize, item.FontWeight, item.FontStyle);
		using WorldRectClip clip = BeginTextClip(drawing, box);
		DrawFontTextLayout(drawing, layout, (float)box.X, (float)box.Y, ToColor(item.TextColor), item);
	}

	/// <summary>
	/// A count of -1 marks the count as hidden, so turning HeaderCount on or off also changes the
	/// cache check.
	/// </summary>
	string YouTubeCommentersHeaderText(WorldYouTubeCommentersItemState item, int count)
	{
		string header = item.HeaderText.Length > 0 ? item.HeaderText : "コメントしてくれた人";
		// The count only changes when the roster does, and the header redraws
		// continuously - so the join is rare, as with the chat header.
		int shown = item.HeaderCount ? count : -1;
		if (youTubeCommentersHeaders.TryGetValue(item.ItemId, out (string header, int count, string text) kept)
			&& kept.count == shown && kept.header == header) return kept.text;
		if (youTubeCommentersHeaders.Count >= 64) youTubeCommentersHeaders.Clear();
		// A zero count shows the bare header. Otherwise the count is grouped with invariant
		// commas: for example, 1234 becomes "header  1,234人".
		string result = shown > 0
			? $"{header}  {shown.ToString("#,0", CultureInfo.InvariantCulture)}人"
			: header;
		youTubeCommentersHeaders[item.ItemId] = (header, shown, result);
		return result;
	}

	// When the credits of this item started showing. A gap longer than YouTubeCreditsShownGapMs
	// starts a new run; rendering the item's image only reads, so a preview never starts one.
	long YouTubeCreditsShownAt(string itemId, long unixNowMs)
	{
		// When an item image is being rendered, the stored run is only read; a never-shown item
		// reports 0.
		bool had = youTubeCreditsShown.TryGetValue(itemId, out (long since, long lastShown) kept);
		if (renderingItemImage)
		{
			return had ? kept.since : 0;
		}
		// A new run also starts if the clock has gone backwards since the last draw, not only
		// after a long gap.
		if (!had || unixNowMs - kept.lastShown > YouTubeCreditsShownGapMs || unixNowMs < kept.lastShown)
		{
			if (youTubeCreditsShown.Count >= 64) youTubeCreditsShown.Clear();
			kept.since = unixNowMs;
		}
		kept.lastShown = unixNowMs;
		youTubeCreditsShown[itemId] = kept;
		return kept.since;
	}

	// At most 12 new name layouts a frame; a name whose layout is cached is always drawn,
	// the rest wait for a later frame.
	bool CanMakeNameLayout(TextLayoutKey key)
		=> youTubeNameLayoutsThisFrame < 12
			|| (textLayoutCache.TryGetValue(key, out List<CachedTextLayout>? kept) && kept.Count > 0);

	/// <summary>
	/// Draws the commenters roster for every mode: background, optional header, then either a note
	/// or the mode's body drawing. The 12-per-frame budget for name layouts resets here when a new
	/// frame begins, and the per-mode drawers rely on that reset.
	/// </summary>
	void DrawYouTubeCommenters(CanvasDrawingSession drawing, WorldYouTubeCommentersItemState item, long unixNowMs)
	{
		if (youTubeNameLayoutFrame != textLayoutFrame)
		{
			youTubeNameLayoutFrame = textLayoutFrame;
			youTubeNameLayoutsThisFrame = 0;
		}
		Rect rect = new(item.X, item.Y, Math.Max(1, item.Width), Math.Max(1, item.Height));
		float corner = (float)Math.Clamp(Math.Min(rect.Width, rect.Height) * 0.04, 4, 16);
		drawing.FillRoundedRectangle(rect, corner, corner, ToColor(item.BackgroundColor));

		float fontSize = Math.Clamp(item.FontSize, 10, 96);
		double pad = Math.Min(16, rect.Width * 0.04);
		string source = youTubeWorld!.SourceFor("");
		YouTubeChatSnapshot snapshot = source.Length == 0
			? YouTubeChatSnapshot.Empty
			: YouTubeCommentersSource!(source);
		IReadOnlyList<YouTubeCommenter> names = snapshot.Commenters;
		Color textColor = ToColor(item.TextColor);
		double textTop = rect.Y + pad * 0.6;

		if (item.ShowHeader)
		{
			// In fit mode the header follows the item's size: 6% of the height or width/19,
			// whichever is smaller, clamped to 12..40. For example, a 600x400 item gets min(24,
			// 31.6) = 24. Other modes use three-quarters of the font size.
			float headerSize = item.Mode == YouTubeCommentersMode.Fit
				? (float)Math.Clamp(Math.Min(rect.Height * 0.06, rect.Width / 19), 12, 40)
				: fontSize * 0.75f;
			double headerHeight = Math.Min(rect.Height, headerSize * YouTubeCommentersRowFactor + 6);
			Rect headerRect = new(rect.X + pad, rect.Y + 2, Math.Max(1, rect.Width - pad * 2), headerHeight);
			CanvasTextLayout header = GetTrimmedSingleLineTextLayout(drawing,
				new TextLayoutKey("yt-cm-head", item.ItemId, 0),
				YouTubeCommentersHeaderText(item, names.Count),
				new Rect(0, 0, headerRect.Width, headerHeight),
				item.FontFamily, headerSize, item.FontWeight, item.FontStyle,
				item.Mode == YouTubeCommentersMode.List ? CanvasHorizontalAlignment.Left : CanvasHorizontalAlignment.Center);
			DrawFontTextLayout(drawing, header, (float)headerRect.X, (float)headerRect.Y, Fade(textColor, 0.75f), item);
			textTop = rect.Y + headerHeight + 4;
		}

		Rect box = new(rect.X + pad, textTop, Math.Max(1, rect.Width - pad * 2),
			Math.Max(0, rect.Bottom - textTop - pad * 0.6));
		if (box.Height < 1) return;
		// Priority: an unconfigured source, then any names (no note), then a live-but-empty feed,
		// and otherwise the feed's own status text.
		string? note = source.Length == 0 ? "ワールド設定で配信のページかチャンネルの URL を入れてください"
			: names.Count > 0 ? null
			: snapshot.Status == YouTubeFeedStatus.Live ? "コメントを待っています"
			: snapshot.StatusText;
		if (note != null)
		{
			if (note.Length == 0) return;
			CanvasTextLayout noticeLayout = GetWrappedTextLayout(drawing,
				new TextLayoutKey("yt-cm-note", item.ItemId, 0), note,
				new Rect(0, 0, box.Width, box.Height), item.FontFamily, Math.Min(fontSize, 28) * 0.85f, item.FontWeight, item.FontStyle,
				CanvasWordWrapping.Wrap, CanvasHorizontalAlignment.Center,
				CanvasVerticalAlignment.Center, false);
			// The note font is capped at 28 before the 0.85 factor, so a large roster font does
			// not blow up the note.
			using (WorldRectClip noticeClip = BeginTextClip(drawing, box))
			{
				drawing.DrawTextLayout(noticeLayout, (float)box.X, (float)box.Y, Fade(textColor, 0.6f));
			}
			return;
		}
		// Every mode returns here; anything that is neither Credits nor Fit is drawn as a list.
		switch (item.Mode)
		{
			case YouTubeCommentersMode.Credits:
				DrawYouTubeCommentersCredits(drawing, item, names, box, fontSize, textColor, unixNowMs);
				return;
			case YouTubeCommentersMode.Fit:
				DrawYouTubeCommentersFit(drawing, item, names, box, textColor, unixNowMs);
				return;
			default:
				DrawYouTubeCommentersList(drawing, item, names, box, fontSize, textColor);
				return;
		}
	}

	// How many list rows fit below the header, worked out from the item's own size.
	internal static int YouTubeCommentersVisibleRows(WorldYouTubeCommentersItemState item)
	{
		// Repeats the padding and header arithmetic of DrawYouTubeCommenters and
		// DrawYouTubeCommentersList, using the non-fit header size of fontSize * 0.75, without
		// needing a drawing session.
		double width = Math.Max(1, item.Width);
		double height = Math.Max(1, item.Height);
		float fontSize = Math.Clamp(item.FontSize, 10, 96);
		double pad = Math.Min(16, width * 0.04);
		double textTop = item.ShowHeader
			? Math.Min(height, fontSize * 0.75 * YouTubeCommentersRowFactor + 6) + 4
			: pad * 0.6;
		double available = Math.Max(0, height - textTop - pad * 0.6);
		// Rows are whole, rounded-up row heights, and at least one row is always reported even
		// when the item leaves no room.
		return Math.Max(1, (int)Math.Floor(available / Math.Ceiling(fontSize * YouTubeCommentersRowFactor)));
	}

	void DrawYouTubeCommentersList(CanvasDrawingSession drawing, WorldYouTubeCommentersItemState item,
		IReadOnlyList<YouTubeCommenter> names, Rect box, float fontSize, Color textColor)
	{
		// Rows are rounded up to whole pixels so row tops land on integer offsets.
		double rowHeight = Math.Ceiling(fontSize * YouTubeCommentersRowFactor);
		int visibleRows = Math.Max(1, (int)Math.Floor(box.Height / rowHeight));
		double scroll = WorldYouTubeCommentersLayout.ClampScroll(item.ScrollRows, names.Count, visibleRows);
		int first = (int)Math.Floor(scroll);
		// A fractional scroll shifts the list up part of a row: for example, a scroll of 3.4
		// starts at row 3, drawn 0.4 of a row above the box top.
		double y = box.Y - (scroll - first) * rowHeight;
		bool scrollable = names.Count > visibleRows;
		double barWidth = scrollable ? Math.Max(4, fontSize * 0.18) : 0;
		var hold = HoldLayoutText(item.ItemId, fontSize, Math.Max(1, box.Width - barWidth * 2.5), rowHeight, NowMsForHold());
		using (WorldRectClip clip = BeginTextClip(drawing, box))
		{
			for (int i = first; i < names.Count && y < box.Bottom; i++, y += rowHeight)
			{
				TextLayoutKey key = new("yt-cm-row", names[i].Name, 0);
				// A name over the budget is skipped, but y still advances through the loop
				// increment, so its row stays blank and the rows below it keep their places.
				if (!CanMakeNameLayout(key)) continue;
				long missesBefore = textLayoutMissCount;
				CanvasTextLayout layout = GetTrimmedSingleLineTextLayout(drawing, key, names[i].Name,
					new Rect(0, 0, hold.Width, rowHeight), item.FontFamily, fontSize, item.FontWeight, item.FontStyle,
					CanvasHorizontalAlignment.Left);
				if (textLayoutMissCount != missesBefore) youTubeNameLayoutsThisFrame++;
				DrawFontTextLayout(drawing, layout, (float)box.X, (float)y, textColor, item);
			}
		}
		if (!scrollable) return;
		// The scroll bar: a faint track and a thumb sized by the visible share of the roster.
		double track = box.Height;
		// The thumb is the visible share of the track, but at least three bar widths long. For
		// example, 10 visible rows of 40 on a 300px track give 75px.
		double thumb = Math.Max(barWidth * 3, track * visibleRows / names.Count);
		// Position runs from 0 at the top to 1 at the last full page; for example, with 40 names
		// and 10 visible rows, a scroll of 15 gives 0.5.
		double position = names.Count - visibleRows > 0 ? scroll / (names.Count - visibleRows) : 0;
		Rect trackRect = new(box.Right - barWidth, box.Y, barWidth, track);
		Rect thumbRect = new(box.Right - barWidth, box.Y + (track - thumb) * position, barWidth, thumb);
		drawing.FillRoundedRectangle(trackRect, (float)barWidth / 2, (float)barWidth / 2, Fade(textColor, 0.15f));
		drawing.FillRoundedRectangle(thumbRect, (float)barWidth / 2, (float)barWidth / 2, Fade(textColor, 0.6f));
	}
}
