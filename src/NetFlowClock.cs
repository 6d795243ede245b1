using Microsoft.UI.Composition;

namespace PribeZa;

/// <summary>
/// A composition clock: a property set whose <c>T</c> scalar runs linearly from 0 to
/// <see cref="PeriodSeconds"/> and repeats, either animated by the compositor or, for a
/// driven clock, moved explicitly through <see cref="Advance"/>.
/// </summary>
public sealed class NetFlowClock : IDisposable
{
	/// <summary>One hour of seconds — the linear period.</summary>
	public const float PeriodSeconds = 3600;

	public Compositor Compositor { get; }
	public CompositionPropertySet Clock { get; }
	private readonly ScalarKeyFrameAnimation animation;
	private readonly System.Diagnostics.Stopwatch since = System.Diagnostics.Stopwatch.StartNew();
	private bool running;

	/// <summary>
	/// A driven clock never starts its animation; only Advance(dt) moves it.
	/// </summary>
	private readonly bool driven;
	private double drivenT, stepped;

	/// <summary>Creates the property set and its linear one-period animation, repeating
	/// forever; a clock that is not driven starts at once.</summary>
	public NetFlowClock(Compositor compositor, bool driven = false)
	{
		Compositor = compositor;
		Clock = compositor.CreatePropertySet();
		Clock.InsertScalar("T", 0);
		animation = compositor.CreateScalarKeyFrameAnimation();
		animation.InsertKeyFrame(0, 0, compositor.CreateLinearEasingFunction());
		// The value runs linearly from 0 to 3600 over 3600 s, so T always equals elapsed seconds
		// within the period.
		animation.InsertKeyFrame(1, PeriodSeconds, compositor.CreateLinearEasingFunction());
		animation.Duration = TimeSpan.FromSeconds(PeriodSeconds);
		animation.IterationBehavior = AnimationIterationBehavior.Forever;
		this.driven = driven;
		if (!driven) Start();
	}

	/// <summary>Moves a driven clock's <c>T</c> by an explicit delta, wrapping at one
	/// period; does nothing for a clock that is not driven.</summary>
	public void Advance(double dt)
	{
		if (!driven) return;
		// The modulo wraps at 3600, so advancing 3599.5 by 1 gives 0.5.
		drivenT = (drivenT + dt) % PeriodSeconds;
		Clock.InsertScalar("T", (float)drivenT);
	}

	/// <summary>The current phase in [0,PeriodSeconds). While stopped it reports the
	/// last stepped value instead of the elapsed time.</summary>
	public double Now => driven ? drivenT : (running ? since.Elapsed.TotalSeconds % PeriodSeconds : stepped);

	public void Start()
	{
		// Restarting the stopwatch with the animation keeps Now in line with the compositor's T
		// from zero.
		since.Restart();
		Clock.StartAnimation("T", animation);
		running = true;
	}

	/// <summary>Stops the animation of <c>T</c> and marks the clock as stopped.</summary>
	public void Stop()
	{
		Clock.StopAnimation("T");
		running = false;
	}

	/// <summary>While stopped only: moves <c>T</c> to the whole period-local second
	/// of <paramref name="seconds"/>, so the scalar equals the readout exactly.</summary>
	public void Step(double seconds)
	{
		// While running, the animation owns T, so stepping is ignored.
		if (running) return;
		// Flooring keeps T on whole seconds: 7265.8 s becomes 3665, then wraps to 65.
		stepped = Math.Floor(seconds) % PeriodSeconds;
		Clock.InsertScalar("T", (float)stepped);
	}

	public void Dispose()
	{
		// The animation is stopped before the property set and animation are disposed.
		Clock.StopAnimation("T");
		animation.Dispose();
		Clock.Dispose();
	}
}
