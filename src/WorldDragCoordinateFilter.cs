using System;

namespace PribeZa;

/// <summary>
/// Filters pointer-driving jumps without freezing a drag: a small step is delivered as is, while a
/// larger jump is held and only delivered once the next sample arrives close to it, so a single
/// stray sample never moves the piece.
/// </summary>
internal sealed class WorldDragCoordinateFilter
{
	internal const double UnconfirmedJumpDistance = 480;
	internal const double ConfirmationDistance = 160;

	WorldPoint lastAccepted;
	WorldPoint pending;
	bool hasAccepted;
	bool hasPending;

	public void Reset(WorldPoint start)
	{
		lastAccepted = start;
		hasAccepted = start.IsFinite;
		hasPending = false;
	}

	public void RejectOutsideScene() => hasPending = false;

	public bool TryAccept(WorldPoint candidate)
	{
		// Non-finite samples are dropped without touching any held jump.
		if (!candidate.IsFinite) return false;
		if (!hasAccepted)
		{
			// The first finite sample becomes the anchor unconditionally.
			Reset(candidate);
			return true;
		}
		// Chebyshev distance: the larger of the X and Y gaps, compared against 480.
		if (Distance(lastAccepted, candidate) <= UnconfirmedJumpDistance)
		{
			lastAccepted = candidate;
			hasPending = false;
			return true;
		}
		// A repeated request close to the held sample means the pointer really is there.
		if (hasPending && Distance(pending, candidate) <= ConfirmationDistance)
		{
			lastAccepted = candidate;
			hasPending = false;
			return true;
		}
		// A newer far sample replaces the held one, so confirmation always pairs two consecutive
		// far samples.
		pending = candidate;
		hasPending = true;
		return false;
	}

	static double Distance(WorldPoint left, WorldPoint right) => Math.Max(Math.Abs(left.X - right.X), Math.Abs(left.Y - right.Y));
}
