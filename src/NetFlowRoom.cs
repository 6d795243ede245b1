using System.Numerics;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.ViewManagement;
using WinFoundation = Windows.Foundation;

namespace PribeZa;

/// <summary>
/// One shared animation: every attached <see cref="NetFlowHost"/> draws from the phase
/// and palette of its compositor's scene, so all hosts on one compositor move in step.
/// Each host attaches its own pair of send/receive conveyors to its own visual. The
/// compositor is taken from the host's element visual; hosts on different compositors
/// get separate scenes, since composition objects are never shared across compositors.
/// </summary>
internal static class NetFlowRoom
{
	private static Windows.UI.ViewManagement.UISettings? uiSettings;
	public static double SlotSeconds => 0.3f;
	public const int DotsPerLap = 10;

	/// <summary>The shared phase and palette of one compositor, with its count of attached hosts.</summary>
	internal sealed class Scene
	{
		public required Microsoft.UI.Composition.Compositor Compositor;
		public required NetFlowConveyorPipe.Phase Phase;
		public required NetFlowPipe.Palette Palette;
		public int Hosts;
	}

	private static readonly List<NetFlowHost> hosts = new();
	private static readonly List<Scene> scenes = new();

	internal static int AttachedCount => hosts.Count;
	private static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
	private static long step = -1;

	/// <summary>
	/// The system's animations preference. When it is off, the conveyors advance one
	/// whole step per second instead of moving smoothly.
	/// </summary>
	private static bool animationsEnabled = true;
	private static long lastAnimationsCheck = -1;

	internal readonly record struct Colors(Windows.UI.Color Send, Windows.UI.Color Recv, Windows.UI.Color Late,
		Windows.UI.Color Loss, Windows.UI.Color Pipe, Windows.UI.Color PipeStroke, Windows.UI.Color None);

	internal static void Attach(NetFlowHost host, float width, bool compact)
	{
		// Detaching first lets a rebuild on resize or layout change reuse this path, so a host
		// never holds two conveyor pairs or counts twice in its scene.
		Detach(host);
		var compositor = Microsoft.UI.Xaml.Hosting.ElementCompositionPreview.GetElementVisual(host).Compositor;
		Scene? scene = null;
		// Scenes are matched by compositor identity, so hosts on one compositor share a phase and
		// palette and move in step.
		foreach (var s in scenes)
			if (ReferenceEquals(s.Compositor, compositor)) { scene = s; break; }
		if (scene == null)
		{
			scene = new Scene { Compositor = compositor, Phase = new(compositor), Palette = CreatePalette(compositor) };
			scenes.Add(scene);
		}
		// The count pairs with the decrement in Detach; when it reaches zero the scene's phase and
		// palette are disposed.
		scene.Hosts++;
		host.Scene = scene;
		var phase = scene.Phase;
		var palette = scene.Palette;
		var visual = compositor.CreateContainerVisual();
		// Full instances pad 14 px with 8 px between the strips; compact ones 6 px and 2 px.
		float pad = compact ? 6f : 14f;
		float spacing = compact ? 2f : 8f;
		// Height is two pads plus the gap: 30 px for full strips, 14 px for compact ones.
		visual.Size = new Vector2(width, pad * 2 + spacing);
		// The receive strip gets the seed plus one, so the two strips of one host start from
		// different seeds.
		int seed0 = host.GetHashCode();
		host.Tx = new(compositor, phase, palette, width, send: true, compact, seed0);
		host.Rx = new(compositor, phase, palette, width, send: false, compact, seed0 + 1);
		host.Rx.Visual.Offset = new Vector3(0, pad + spacing, 0);
		visual.Children.InsertAtTop(host.Tx.Visual);
		visual.Children.InsertAtTop(host.Rx.Visual);
		host.Container = visual;
		Microsoft.UI.Xaml.Hosting.ElementCompositionPreview.SetElementChildVisual(host, visual);
		hosts.Add(host);
		// Filling the strips at once means a new host shows data before the next once-a-second
		// refresh.
		Update(host);
	}

	internal static void Detach(NetFlowHost host)
	{
		// A host that was never attached, or is already detached, has nothing to free; this also
		// makes the call from Attach harmless.
		if (host.Container == null) return;
		Microsoft.UI.Xaml.Hosting.ElementCompositionPreview.SetElementChildVisual(host, null);
		host.Tx?.Dispose();
		host.Rx?.Dispose();
		host.Container.Dispose();
		host.Tx = host.Rx = null;
		host.Container = null;
		hosts.Remove(host);
		var scene = host.Scene;
		if (scene == null) return;
		host.Scene = null;
		// The scene is only removed once its last host has gone, so other hosts keep drawing from
		// it.
		if (--scene.Hosts <= 0)
		{
			// Last host of this compositor left: free the scene's phase and palette.
			scene.Phase.Dispose();
			scene.Palette.Dispose();
			scenes.Remove(scene);
		}
	}

	/// <summary>Detach every host and free all remaining scenes.</summary>
	internal static void Reset()
	{
		// Iterating a copy is required because Detach removes each host from the list.
		foreach (var h in hosts.ToArray()) Detach(h);
		foreach (var scene in scenes)
		{
			scene.Phase.Dispose();
			scene.Palette.Dispose();
		}
		scenes.Clear();
		// Resetting the step keeps the next Tick from shifting conveyors to catch up on time that
		// passed with no hosts.
		step = -1;
	}

	/// <summary>The shared once-per-frame refresh: shifts the conveyors by whole slots and
	/// sets each scene's fractional phase. With animations off, the conveyors advance one
	/// whole step per second instead (see <see cref="animationsEnabled"/>).</summary>
	internal static void Tick()
	{
		if (hosts.Count == 0 || scenes.Count == 0) return;
		long ms = clock.ElapsedMilliseconds;
		// Re-read the OS preference at most once a second.
		if (ms / 1000 != lastAnimationsCheck)
		{
			lastAnimationsCheck = ms / 1000;
			// If reading the preference throws, the strips fall back to smooth animation.
			try { animationsEnabled = (uiSettings ??= new()).AnimationsEnabled; }
			catch { animationsEnabled = true; }
		}
		if (!animationsEnabled)
		{
			long newStep = ms / 1000;
			if (step != newStep)
			{
				step = newStep;
				foreach (var h in hosts) { h.Tx?.Shift(); h.Rx?.Shift(); }
			}
			// With animations off the fractional phase is held at zero, so dots stay on whole
			// slots between the once-a-second steps.
			foreach (var scene in scenes) scene.Phase.Set.InsertScalar("S", 0f);
			return;
		}
		// At 0.3 s per slot, 1,000 ms gives 3.33 steps: three whole shifts and a fraction of 0.33.
		double steps = ms / 1000.0 / SlotSeconds;
		long realStep = (long)Math.Floor(steps);
		// The first tick after start or reset only records the step, since a step of -1 would
		// otherwise shift by the whole elapsed time.
		if (step >= 0 && realStep > step)
		{
			// A 2 s stall is about six slots, but only three shifts are applied, so the strips do
			// not race to catch up.
			int n = (int)Math.Min(3, realStep - step);   // catch up at most three steps after a stall
			foreach (var h in hosts)
				for (int i = 0; i < n; i++) { h.Tx?.Shift(); h.Rx?.Shift(); }
		}
		step = realStep;
		float fraction = (float)(steps - realStep);
		foreach (var scene in scenes) scene.Phase.Set.InsertScalar("S", fraction);
	}

	/// <summary>The shared once-per-second refresh of every host's data.</summary>
	internal static void UpdateSecond()
	{
		foreach (var h in hosts) Update(h);
	}

	private static void Update(NetFlowHost h)
	{
		var m = h.Member;
		if (m == null) return;
		h.Tx?.Update(m.FlowTx.Latest, m.FlowTx.Recent, m.FlowOutage, calmWhenHealthy: false);
		h.Rx?.Update(m.FlowRx.Latest, m.FlowRx.Recent, m.FlowOutage, calmWhenHealthy: false);
	}

	internal static void Recolor()
	{
		// Colours are read only when at least one scene exists; a new scene reads them itself when
		// its palette is created.
		if (scenes.Count == 0) return;     // nothing built, nothing to recolour
		var c = ReadColors();
		foreach (var scene in scenes)
			scene.Palette.Recolor(c.Send, c.Recv, c.Late, c.Loss,
				c.Pipe, c.PipeStroke, c.None);
	}

	/// <summary>One palette per compositor scene, since distinct compositors may not
	/// share composition resources.</summary>
	private static NetFlowPipe.Palette CreatePalette(Microsoft.UI.Composition.Compositor c)
	{
		var colors = ReadColors();
		var palette = new NetFlowPipe.Palette(c, colors.Send, colors.Recv, colors.Late, colors.Loss,
			colors.Pipe, colors.PipeStroke, colors.None, false);
		palette.EnableRoundDots(c, 4.2f);
		return palette;
	}

	private static Colors ReadColors() => new(
		ThemeBrushes.Follow("NetSendBrush").Color, ThemeBrushes.Follow("NetReceiveBrush").Color,
		ThemeBrushes.Follow("NetLateBrush").Color, ThemeBrushes.Follow("NetLossBrush").Color,
		ThemeBrushes.Follow("NetPipeBrush").Color, ThemeBrushes.Follow("NetPipeStrokeBrush").Color,
		ThemeBrushes.Follow("NetNoDataBrush").Color);
}

/// <summary>
/// A member's flow view: hosts a pair of send/receive conveyors on its own visual,
/// rebuilt when it loads, resizes or changes between full and compact layout.
/// </summary>
public sealed class NetFlowHost : Grid
{
	public static readonly DependencyProperty MemberProperty =
		DependencyProperty.Register(nameof(Member), typeof(RoomMemberViewModel), typeof(NetFlowHost),
			new PropertyMetadata(null, OnMemberChanged));

	public static readonly DependencyProperty CompactProperty =
		DependencyProperty.Register(nameof(Compact), typeof(bool), typeof(NetFlowHost),
			new PropertyMetadata(false, OnLayoutChanged));

	public RoomMemberViewModel? Member
	{
		get => (RoomMemberViewModel?)GetValue(MemberProperty);
		set => SetValue(MemberProperty, value);
	}

	public bool Compact
	{
		get => (bool)GetValue(CompactProperty);
		set => SetValue(CompactProperty, value);
	}

	internal NetFlowConveyorPipe? Tx, Rx;
	internal ContainerVisual? Container;
	internal NetFlowRoom.Scene? Scene;   // the compositor scene this host wires into
	private float builtWidth = -1;
	private bool builtCompact;

	public NetFlowHost()
	{
		IsHitTestVisible = false;     // the card is the tooltip region; input is not flow

		Loaded += (_, _) => Rebuild();
		Unloaded += (_, _) =>
		{
			NetFlowRoom.Detach(this);
			builtWidth = -1;
		};
		SizeChanged += (_, e) =>
		{
			// Changes of half a pixel or less are ignored so that layout rounding does not rebuild
			// the strips.
			if (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) > 0.5) Rebuild();
		};
		// All scenes are recoloured, not only this host's, because the palettes are shared.
		ActualThemeChanged += (_, _) => NetFlowRoom.Recolor();
	}

	private static void OnMemberChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) { }

	private static void OnLayoutChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		((NetFlowHost)d).Rebuild();
	}

	/// <summary>
	/// Attaches only while loaded, visible, at least 20 px wide and not showing the local
	/// member; otherwise detaches. Skips the rebuild when width and layout are unchanged.
	/// </summary>
	private void Rebuild()
	{
		if (!IsLoaded) return;
		float width = (float)ActualWidth;
		bool compact = Compact;
		// The strips are removed rather than hidden, so a narrow, collapsed or self host holds no
		// composition resources.
		if (width < 20 || Visibility != Visibility.Visible || Member?.IsSelf == true)
		{
			NetFlowRoom.Detach(this);
			builtWidth = -1;
			return;
		}
		// The tolerance matches the size-change filter, so a rebuild with a small width change
		// keeps the existing strips.
		if (Container != null && Math.Abs(width - builtWidth) < 0.5f && compact == builtCompact) return;
		builtWidth = width;
		builtCompact = compact;
		NetFlowRoom.Attach(this, width, compact);
	}
}
