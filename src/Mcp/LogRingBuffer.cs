/*
 * Keeps the most recent log messages in a fixed-size circular array and tags each with a guessed
 * level when it is appended. Append and Snapshot share head and count under one lock. Snapshot
 * walks the entries from oldest to newest, filters them by timestamp and keeps only the newest
 * ones. The level guess looks for error words but skips zero-count forms such as "error=0".
 */
using System;
using System.Collections.Generic;

namespace PribeZa.Mcp;

public class LogEntry
{
	public long TimestampMs;
	public string Source;
	public string Level = "";
	public string Message = "";
}

public class LogRingBuffer
{
	private static LogRingBuffer instance;
	private readonly LogEntry[] buffer;
	/// <summary>
	/// head is the next slot to write and count is how many slots are filled, capped at the
	/// capacity.
	/// </summary>
	private int head;
	private int count;
	private readonly object lockObj = new();

	public static LogRingBuffer Instance => instance ??= new LogRingBuffer(1000);

	public LogRingBuffer(int capacity)
	{
		buffer = new LogEntry[capacity];
	}

	public void Append(string message)
	{
		var entry = new LogEntry
		{
			TimestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
			Level = InferLevel(message),
			Message = message,
		};
		lock (lockObj)
		{
			buffer[head] = entry;
			// Once the buffer is full, writing at head overwrites the oldest entry; with capacity
			// 3, four appends leave head=1 and count=3.
			head = (head + 1) % buffer.Length;
			if (count < buffer.Length)
				count++;
		}
	}

	public List<LogEntry> Snapshot(int limit, long? sinceMs)
	{
		var result = new List<LogEntry>();
		lock (lockObj)
		{
			// Index of the oldest entry; with head=1, count=3 and length 3 this is (1-3+3)%3=1, so
			// the slots are read in the order 1, 2, 0.
			int start = (head - count + buffer.Length) % buffer.Length;
			for (int i = 0; i < count; i++)
			{
				var entry = buffer[(start + i) % buffer.Length];
				if (entry == null) continue;
				if (sinceMs.HasValue && entry.TimestampMs < sinceMs.Value) continue;
				result.Add(entry);
			}
		}
		// Trimming from the front keeps the newest entries that passed the filter.
		if (result.Count > limit)
			result.RemoveRange(0, result.Count - limit);
		return result;
	}

	private static string InferLevel(string msg)
	{
		if (string.IsNullOrEmpty(msg)) return "debug";
		// Error words are checked before the "**" prefix, so a "**" line that mentions a failure
		// is still reported as "error".
		if (ContainsErrorWord(msg, "Exception") || ContainsErrorWord(msg, "failed") || ContainsErrorWord(msg, "error"))
			return "error";
		if (msg.StartsWith("**")) return "info";
		return "debug";
	}

	// 単語境界つき、かつ "error=0" 系の count 行は除外
	private static bool ContainsErrorWord(string msg, string word)
	{
		int idx = 0;
		while (idx < msg.Length)
		{
			int found = msg.IndexOf(word, idx, StringComparison.OrdinalIgnoreCase);
			if (found < 0) return false;
			int end = found + word.Length;
			// Extends the match to the end of the word, so "errors=0" or "failed_count: 0" are
			// checked for a zero count after the whole token.
			while (end < msg.Length && (char.IsLetterOrDigit(msg[end]) || msg[end] == '_'))
				end++;
			if (!IsZeroCount(msg, end)) return true;
			idx = end;
		}
		return false;
	}

	// word の直後が "=0 " / "=0." / ":0 " / ":0." の形か
	private static bool IsZeroCount(string msg, int i)
	{
		if (i >= msg.Length || (msg[i] != '=' && msg[i] != ':')) return false;
		i++;
		if (i < msg.Length && msg[i] == ' ') i++;
		int zeros = 0;
		while (i < msg.Length && (msg[i] == '0' || msg[i] == '.'))
		{
			if (msg[i] == '0') zeros++;
			i++;
		}
		// "error=0." counts as zero, but "error=05" and "error=0.5" end on a digit and still count
		// as errors.
		return zeros > 0 && (i >= msg.Length || !char.IsDigit(msg[i]));
	}
}
