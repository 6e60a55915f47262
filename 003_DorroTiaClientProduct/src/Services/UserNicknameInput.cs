/*
 * Trims leading and trailing Unicode space separators from a nickname, keeping tabs and line
 * breaks. It then rejects the value if it exceeds 128 UTF-8 bytes or 32 runes. An empty or
 * all-space value passes as an empty string.
 */
using System;
using System.Linq;
using System.Text;

namespace DorroTia.Client.Product.Services;

public static class UserNicknameInput
{
    private static bool IsSpaceSeparator(char c)
        => c is ' ' or '\u00A0' or '\u1680'
            or >= '\u2000' and <= '\u200A'
            or '\u202F' or '\u205F' or '\u3000';

    public static string Normalize(string value)
    {
        if (value is null) throw new ArgumentException("Nickname is required.", nameof(value));
        var start = 0; var end = value.Length;
        while (start < end && IsSpaceSeparator(value[start])) start++;
        while (end > start && IsSpaceSeparator(value[end - 1])) end--;
        value = value[start..end];
        // If the StrictUtf8 encoder throws EncoderFallbackException, it is rethrown as an
        // ArgumentException, the same type as the size error.
        try { if (UserWire.StrictUtf8.GetByteCount(value) > 128 || value.EnumerateRunes().Count() > 32) throw new ArgumentException("Nickname exceeds its size bound.", nameof(value)); }
        catch (EncoderFallbackException) { throw new ArgumentException("Nickname must contain valid Unicode scalars.", nameof(value)); }
        return value;
    }
}
