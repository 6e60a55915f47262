using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorroTia.Client.Visual;

/// <summary>Hosts the orbit mark with its CPU, GPU and RAM traces and lets it animate
/// only while the figures are live and the mark can actually be seen.</summary>
internal sealed class PerformanceOrbit : Grid
{
	private readonly OrbitStage mark = new()
	{
		ShowMetrics = true,
		ShowField = false,
		Suspended = true
	};
	private Window? owner;
	private ScrollViewer? scroll;
	private bool live;
	private bool reduceMotion;
	private bool compact;

	public PerformanceOrbit()
	{
		// Mouse input passes through to the panel underneath.
		IsHitTestVisible = false;
		Children.Add(mark);
		Loaded += OnLoaded;
		Unloaded += OnUnloaded;
		IsVisibleChanged += (_, _) => UpdateClock();
		SizeChanged += (_, _) => ArrangeMark();
		mark.Step(OrbitStage.EntranceSeconds);
	}

	public bool Compact { get => compact; set { compact = value; ArrangeMark(); } }

	public bool ReduceMotion
	{
		get => reduceMotion;
		set
		{
			reduceMotion = value;
			mark.ReduceMotion = value;
			UpdateClock();
		}
	}

	private void ArrangeMark()
	{
		// Anchor and scale are fractions of the height, so nothing is placed before a height
		// exists. For example, at width 1000 and height 292 the scale is min(148, 240) / 292,
		// about 0.51.
		if (ActualHeight <= 0) return;
		mark.Anchor = new Point(0.5, (compact ? 126 : 136) / ActualHeight);
		mark.Scale = Math.Min(compact ? 136 : 148, ActualWidth * (compact ? 0.32 : 0.24)) / ActualHeight;
		mark.MetricLeaders = !compact;
	}

	/// <param name="isLive">Whether the figures are current; only then may the mark
	/// animate.</param>
	public void Update(double? cpu, double? gpu, double? ram, bool isLive)
	{
		live = isLive;
		mark.UpdateMetrics(cpu, gpu, ram);
		UpdateClock();
	}

	// The mark animates only while it is live, visible, scrolled into view, its window
	// is active and not minimised, motion is allowed and the palette is not in alert.
	private void OnLoaded(object sender, RoutedEventArgs e)
	{
		// Every handler added here is removed in OnUnloaded. Palette.Changed and SystemParameters
		// are static events and would otherwise hold this control.
		owner = Window.GetWindow(this);
		if (owner != null)
		{
			owner.Activated += WindowChanged;
			owner.Deactivated += WindowChanged;
			owner.StateChanged += WindowChanged;
		}
		// Only the nearest ScrollViewer ancestor is watched.
		for (DependencyObject? candidate = VisualTreeHelper.GetParent(this); candidate != null; candidate = VisualTreeHelper.GetParent(candidate))
		{
			if (candidate is ScrollViewer found) { scroll = found; break; }
		}
		if (scroll != null) scroll.ScrollChanged += Scrolled;
		Palette.Changed += PaletteChanged;
		SystemParameters.StaticPropertyChanged += SystemChanged;
		ArrangeMark();
		UpdateClock();
	}

	private void OnUnloaded(object sender, RoutedEventArgs e)
	{
		// Suspends at once, because after unloading, UpdateClock would never run again to stop the
		// mark.
		mark.Suspended = true;
		if (owner != null)
		{
			owner.Activated -= WindowChanged;
			owner.Deactivated -= WindowChanged;
			owner.StateChanged -= WindowChanged;
		}
		if (scroll != null) scroll.ScrollChanged -= Scrolled;
		Palette.Changed -= PaletteChanged;
		SystemParameters.StaticPropertyChanged -= SystemChanged;
		owner = null;
		scroll = null;
	}

	private void WindowChanged(object? sender, EventArgs e) => UpdateClock();
	private void Scrolled(object sender, ScrollChangedEventArgs e) => UpdateClock();
	private void SystemChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(SystemParameters.ClientAreaAnimation)) UpdateClock();
	}

	private void PaletteChanged()
	{
		// Redraws so the mark picks up the colours that Palette computes per read.
		mark.InvalidateVisual();
		UpdateClock();
	}

	private void UpdateClock()
	{
		var visible = IsLoaded && IsVisible && live && !reduceMotion
			&& SystemParameters.ClientAreaAnimation
			&& !Palette.IsAlert
			&& owner is { IsActive: true, WindowState: not WindowState.Minimized };
		if (visible && scroll != null)
		{
			// The bounds are taken in the viewer's coordinates. Any vertical overlap with its
			// viewport counts as visible, and horizontal position is ignored.
			var area = TransformToAncestor(scroll).TransformBounds(new Rect(RenderSize));
			visible = area.Bottom > 0 && area.Top < scroll.ActualHeight;
		}
		mark.Suspended = !visible;
	}
}
