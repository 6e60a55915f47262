/*
 * Lists mark tones for use on light backgrounds, on dark backgrounds and as an accent.
 */
using System.Windows;
using System.Windows.Media;
using DorroTia.Brand;

namespace DorroTia.Client.Visual;

public enum MarkTone { OnLight, OnDark, Accent }
