/*
 * Passes three DialReading values to the Readout panels and the orbit, and picks a caption from
 * the historical and available flags and from whether any percent exists. The grid has three
 * columns and three rows. ArrangeReadouts runs on every size change and switches between two
 * layouts. In the wide layout CPU and GPU flank the orbit in row 0 and RAM sits as one line below
 * it. In the compact layout, under 880 wide, all three sit in row 1 under the orbit.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorroTia.Client.Visual;

/// <summary>One resource reading. Percent is null when no rate is available.</summary>
public sealed record DialReading(string Value, string Detail, double? Percent);

/// <summary>Shows the CPU, GPU and RAM readings around the orbit mark, with a caption
/// that says whether the figures are current, previous or still pending.</summary>
public sealed class PerformanceDial : Grid
{
	private readonly PerformanceOrbit orbit = new();
	private readonly Readout cpu = new("CPU", Palette.Ink);
	private readonly Readout gpu = new("GPU", Palette.Accent);
	private readonly Readout ram = new("RAM", Palette.InkSoft);
	/// <summary>
	/// Sits in row 2 across all columns, and its starting text matches the available caption.
	/// </summary>
	private readonly TextBlock scale = new()
	{
		Text = "每段弧线 0–100% · 数值为当前采样",
		FontFamily = Type.Text,
		FontSize = 11,
		Foreground = Palette.InkSoft,
		HorizontalAlignment = HorizontalAlignment.Center,
		Margin = new Thickness(0, 6, 0, 10)
	};
	private bool compact;
	private bool arranged;

	public PerformanceDial()
	{
		Background = Palette.Panel;
		for (var column = 0; column < 3; column++)
			ColumnDefinitions.Add(new ColumnDefinition());
		RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		orbit.Height = 258;
		SetColumnSpan(orbit, 3);
		Children.Add(orbit);
		Children.Add(cpu);
		Children.Add(gpu);
		Children.Add(ram);
		Children.Add(scale);
		SetRow(scale, 2);
		SetColumnSpan(scale, 3);
		// Every resize comes back here, but ArrangeReadouts does work only when the layout crosses
		// the 880 threshold.
		SizeChanged += (_, _) => ArrangeReadouts();
		// ActualWidth is still 0 here, so the wide layout is chosen and the orbit height of 258
		// above is replaced with 292.
		ArrangeReadouts();
	}

	public bool ReduceMotion { get => orbit.ReduceMotion; set => orbit.ReduceMotion = value; }

	/// <param name="available">Whether a live sample has arrived; without one the caption
	/// names the figures as previous or pending.</param>
	public void Update(DialReading cpuReading, DialReading gpuReading, DialReading ramReading, bool historical, bool available)
	{
		cpu.Update(cpuReading);
		gpu.Update(gpuReading);
		ram.Update(ramReading);
		// The orbit may animate only for live, current figures, never for historical ones.
		orbit.Update(cpuReading.Percent, gpuReading.Percent, ramReading.Percent, !historical && available);
		// Historical wins first, then available. With neither flag set, any non-null percent gives
		// the previous-sample caption: historical false, available false and CPU at 40 shows
		// previous.
		scale.Text = historical
			? "每段弧线 0–100% · 报告末次采样"
			: available ? "每段弧线 0–100% · 数值为当前采样"
			: cpuReading.Percent != null || gpuReading.Percent != null || ramReading.Percent != null
				? "每段弧线 0–100% · 数值为上次采样"
				: "每段弧线 0–100% · 等待可用采样";
	}

	private void ArrangeReadouts()
	{
		// A width of 0, before layout, counts as wide, so 879 is compact and 880 is wide.
		var small = ActualWidth > 0 && ActualWidth < 880;
		// The arranged flag makes the first call always lay out, and later calls return early
		// while the mode is unchanged.
		if (arranged && compact == small) return;
		compact = small;
		arranged = true;
		orbit.Compact = compact;
		orbit.Height = compact ? 274 : 292;
		// These columns are the compact arrangement, and the wide branch below moves RAM again.
		SetColumn(cpu, 0);
		SetColumn(gpu, 2);
		SetColumn(ram, 1);
		SetColumnSpan(ram, 1);
		foreach (var readout in new[] { cpu, gpu, ram })
		{
			SetRow(readout, compact ? 1 : 0);
			readout.VerticalAlignment = compact ? VerticalAlignment.Top : VerticalAlignment.Center;
			readout.HorizontalAlignment = HorizontalAlignment.Stretch;
			readout.Margin = compact ? new Thickness(16, 0, 16, 0) : new Thickness(24, 0, 24, 0);
			readout.SetCompact(compact);
			readout.SetInline(false);
		}
		// In the wide layout CPU and GPU share row 0 with the orbit. RAM moves to row 1 across all
		// three columns, with the smaller font and a horizontal layout.
		if (!compact)
		{
			SetRow(ram, 1);
			SetColumn(ram, 0);
			SetColumnSpan(ram, 3);
			ram.HorizontalAlignment = HorizontalAlignment.Center;
			ram.Margin = new Thickness(0);
			ram.SetCompact(true);
			ram.SetInline(true);
		}
	}

	/// <summary>
	/// Stacks a title, made of a coloured bar and a label, above a value and a wrapped detail line.
	/// </summary>
	private sealed class Readout : StackPanel
	{
		private readonly string label;
		private readonly TextBlock value = new();
		private readonly TextBlock detail = new();
		private readonly DockPanel title = new();

		/// <summary>
		/// 32 in the compact layout and for the inline RAM line, and 48 otherwise.
		/// </summary>
		public void SetCompact(bool small) => value.FontSize = small ? 32 : 48;

		/// <summary>Lays the readout out as one row for a full-width line, or as a
		/// column capped at 220 wide.</summary>
		public void SetInline(bool inline)
		{
			Orientation = inline ? Orientation.Horizontal : Orientation.Vertical;
			MaxWidth = inline ? double.PositiveInfinity : 220;
			title.VerticalAlignment = detail.VerticalAlignment = inline ? VerticalAlignment.Center : VerticalAlignment.Center;
			value.Margin = inline ? new Thickness(16, 0, 20, 0) : new Thickness(0, 2, 0, 2);
		}

		public Readout(string label, Brush ink)
		{
			this.label = label;
			MaxWidth = 220;
			title.Children.Add(new Border
			{
				Width = 16,
				Height = 3,
				Background = ink,
				Margin = new Thickness(0, 0, 8, 0),
				VerticalAlignment = VerticalAlignment.Center
			});
			title.Children.Add(new TextBlock
			{
				Text = label,
				FontFamily = Type.Display,
				FontWeight = FontWeights.SemiBold,
				FontSize = 13,
				Foreground = Palette.Ink
			});
			value.FontFamily = Type.Display;
			value.FontWeight = FontWeights.Light;
			value.Foreground = Palette.Ink;
			value.Text = "—";
			value.Margin = new Thickness(0, 2, 0, 2);
			detail.FontFamily = Type.Text;
			detail.FontSize = 12;
			detail.Foreground = Palette.InkSoft;
			detail.TextWrapping = TextWrapping.Wrap;
			detail.LineHeight = 19;
			Children.Add(title);
			Children.Add(value);
			Children.Add(detail);
		}

		/// <summary>
		/// The tooltip and the automation name both pair the label with the value, and screen
		/// readers get the detail as help text.
		/// </summary>
		public void Update(DialReading reading)
		{
			value.Text = reading.Value;
			detail.Text = reading.Detail;
			ToolTip = $"{label} {reading.Value}\n{reading.Detail}";
			AutomationProperties.SetName(this, $"{label} {reading.Value}");
			AutomationProperties.SetHelpText(this, reading.Detail);
		}
	}
}
