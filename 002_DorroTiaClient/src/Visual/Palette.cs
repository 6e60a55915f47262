/*
 * Holds one brush per named colour, each with its Color bound one-way to a private Swatch, and
 * records every brush with its normal and alert colours in Entries. CutToAlert and RestoreNormal
 * walk Entries, set each swatch, and then raise Changed. The shared alert flag also decides the
 * Slat and Pulse colours, which are worked out again on each read and never notify anyone.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DorroTia.Client.Visual;

/// <summary>
/// Every named colour is a brush bound to one mutable swatch. Each swatch holds a
/// normal and an alert colour, so switching the palette changes every brush at once.
/// </summary>
public static class Palette
{
	/// <summary>
	/// Read by IsAlert and the Slat and Pulse getters, and set only by CutToAlert and
	/// RestoreNormal.
	/// </summary>
	private static bool alert;

	/// <summary>
	/// Each swatch starts at the normal colour, and the brush follows it through the binding, so
	/// setting Swatch.Value later recolours the brush. The alert parameter hides the static field
	/// inside this method.
	/// </summary>
	private static SolidColorBrush Define(uint normal, uint alert)
	{
		var swatch = new Swatch(FromArgb(normal));
		var brush = new SolidColorBrush();
		BindingOperations.SetBinding(brush, SolidColorBrush.ColorProperty,
			new Binding("Value") { Source = swatch, Mode = BindingMode.OneWay });
		Entries.Add((brush, swatch, FromArgb(normal), FromArgb(alert)));
		return brush;
	}

	/// <summary>
	/// Unpacks 0xAARRGGBB, taking the low byte of each shift, so 0xD9F5F3ED gives A 0xD9, R 0xF5, G
	/// 0xF3 and B 0xED.
	/// </summary>
	private static Color FromArgb(uint value) => Color.FromArgb(
		(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);

	/// <summary>
	/// Must stay declared above the brush properties, because static initializers run in text order
	/// and Define adds to this list.
	/// </summary>
	private static readonly List<(SolidColorBrush Brush, Swatch Swatch, Color Normal, Color Alert)> Entries = [];

	public static SolidColorBrush Paper { get; } = Define(0xFFE9E7E1, 0xFF0C0D0E);
	public static SolidColorBrush PaperDeep { get; } = Define(0xFFDFDCD4, 0xFF060707);
	public static SolidColorBrush Panel { get; } = Define(0xFFF5F3ED, 0xFF16171A);
	public static SolidColorBrush Glass { get; } = Define(0xD9F5F3ED, 0xD9141518);
	public static SolidColorBrush Veil { get; } = Define(0xB8E9E7E1, 0xCC0C0D0E);
	public static SolidColorBrush Line { get; } = Define(0x24131416, 0x3DF26B1D);
	public static SolidColorBrush LineStrong { get; } = Define(0xFF131416, 0xFFF26B1D);
	public static SolidColorBrush Ink { get; } = Define(0xFF131416, 0xFFF3EFE5);
	public static SolidColorBrush InkSoft { get; } = Define(0xFF55565A, 0xFFB9B4A8);
	public static SolidColorBrush InkFaint { get; } = Define(0xFF8A8A86, 0xFF76736B);
	public static SolidColorBrush Plate { get; } = Define(0xFF131416, 0xFF1B1C1F);
	public static SolidColorBrush PlateRaised { get; } = Define(0xFF26272A, 0xFF2A2B2F);
	public static SolidColorBrush OnPlate { get; } = Define(0xFFF3EFE5, 0xFFF3EFE5);
	public static SolidColorBrush OnPlateSoft { get; } = Define(0xFF9E9B92, 0xFFA09C92);
	public static SolidColorBrush Accent { get; } = Define(0xFFF26B1D, 0xFFF26B1D);
	public static SolidColorBrush AccentSoft { get; } = Define(0x29F26B1D, 0x38F26B1D);
	public static SolidColorBrush OnAccent { get; } = Define(0xFF131416, 0xFF0C0D0E);
	public static SolidColorBrush Signal { get; } = Define(0xFFC6F135, 0xFFF26B1D);
	public static SolidColorBrush SignalSoft { get; } = Define(0x47C6F135, 0x38F26B1D);
	/// <summary>
	/// These return the same brush objects as Ink and Accent, so they follow those swatches and
	/// have no entries of their own.
	/// </summary>
	public static SolidColorBrush SignalInk => Ink;
	public static SolidColorBrush AttentionInk => Accent;
	public static SolidColorBrush Field { get; } = Define(0xFFFBFAF6, 0xFF1B1C1F);
	public static SolidColorBrush Hover { get; } = Define(0x12131416, 0x1FF3EFE5);
	public static SolidColorBrush Pressed { get; } = Define(0x22131416, 0x33F3EFE5);
	public static SolidColorBrush Scrim { get; } = Define(0x66131416, 0x99000000);
	public static SolidColorBrush StageHalo { get; } = Define(0xFFF1EFE9, 0xFF121315);

	public static Color SlatLight => alert ? Color.FromRgb(0x8A, 0x45, 0x2C) : Color.FromRgb(0xFB, 0xF9, 0xF3);
	public static Color SlatFace => alert ? Color.FromRgb(0x5E, 0x2E, 0x1F) : Color.FromRgb(0xEF, 0xEB, 0xE0);
	public static Color SlatShade => alert ? Color.FromRgb(0x2A, 0x17, 0x12) : Color.FromRgb(0xC2, 0xBB, 0xAB);
	public static Color SlatDim => alert ? Color.FromRgb(0x1C, 0x14, 0x12) : Color.FromRgb(0xD9, 0xD6, 0xCD);
	public static Color SlatDeep => alert ? Color.FromRgb(0x16, 0x0E, 0x0C) : Color.FromRgb(0x9A, 0x93, 0x84);
	public static Color Star => Brand.MarkColors.Orange;
	public static Color StarShade => Brand.MarkColors.OrangeDeep;
	public static Color Pulse => alert ? Brand.MarkColors.Orange : Brand.MarkColors.Lime;

	/// <summary>
	/// Raises PropertyChanged on every set, even when the colour is unchanged, so the bound brush
	/// always takes the new value.
	/// </summary>
	private sealed class Swatch(Color value) : INotifyPropertyChanged
	{
		private Color current = value;

		public Color Value
		{
			get => current;
			set
			{
				current = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
			}
		}

		public event PropertyChangedEventHandler? PropertyChanged;
	}

	public static bool IsAlert => alert;
	public static event System.Action? Changed;

	/// <summary>Switch every brush to its alert colour at once, stopping any fade
	/// that is still running.</summary>
	public static void CutToAlert()
	{
		alert = true;
		foreach (var entry in Entries)
		{
			// Removes any HoldEnd fade left by RestoreNormal, which would otherwise keep hiding
			// the swatch value underneath it.
			entry.Brush.BeginAnimation(SolidColorBrush.ColorProperty, null);
			entry.Swatch.Value = entry.Alert;
		}
		// Raised only after every brush has switched, so listeners see a consistent palette.
		Changed?.Invoke();
	}

	/// <summary>Return every brush to its normal colour, fading from the current
	/// colour over the given time.</summary>
	public static void RestoreNormal(System.TimeSpan fade)
	{
		alert = false;
		foreach (var entry in Entries)
		{
			// Read before the running animation is cleared, so a fade that starts mid-fade begins
			// from the colour on screen.
			var from = entry.Brush.Color;
			var to = entry.Normal;
			entry.Brush.BeginAnimation(SolidColorBrush.ColorProperty, null);
			// Sets the base value to the target, so the brush stays correct once the held
			// animation is removed.
			entry.Swatch.Value = to;
			// A zero or negative fade skips the animation, and the brush jumps straight to normal.
			if (fade > System.TimeSpan.Zero)
				entry.Brush.BeginAnimation(SolidColorBrush.ColorProperty,
					new ColorAnimation(from, to, new Duration(fade)) { FillBehavior = FillBehavior.HoldEnd });
		}
		Changed?.Invoke();
	}

	/// <summary>
	/// Blends each channel linearly with amount clamped to 0–1, and the byte cast drops the
	/// fraction: R from 0 to 255 at 0.5 gives 127.
	/// </summary>
	public static Color Mix(Color from, Color to, double amount)
	{
		amount = System.Math.Clamp(amount, 0, 1);
		return Color.FromArgb(
			(byte)(from.A + ((to.A - from.A) * amount)),
			(byte)(from.R + ((to.R - from.R) * amount)),
			(byte)(from.G + ((to.G - from.G) * amount)),
			(byte)(from.B + ((to.B - from.B) * amount)));
	}
}
