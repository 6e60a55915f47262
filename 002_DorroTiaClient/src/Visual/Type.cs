using System.Linq;
using System.Windows.Media;

namespace DorroTia.Client.Visual;

public static class Type
{
	/// <summary>Comma separated fallback lists: the Chinese UI face covers the
	/// characters the first face lacks.</summary>
	public static FontFamily Display { get; } = new("Bahnschrift, Microsoft YaHei UI, Segoe UI");
	public static FontFamily Text { get; } = new("Microsoft YaHei UI, Segoe UI");
	public static FontFamily Mono { get; } = new("Cascadia Mono, Consolas, Microsoft YaHei UI");

	/// <summary>Spreads text by placing the given number of hair spaces between
	/// characters and widening each space to an en space.</summary>
	public static string Track(string text, int spaces = 1)
	{
		// Null and empty text both give an empty string.
		if (string.IsNullOrEmpty(text)) return "";
		// For "A B" with one space this gives A, hair space, en space, hair space, B. A spaces
		// value of 0 only widens the spaces, and a negative one makes the string constructor
		// throw.
		return string.Join(new string('\u200A', spaces),
			text.Select(character => character == ' ' ? "\u2002" : character.ToString()));
	}
}
