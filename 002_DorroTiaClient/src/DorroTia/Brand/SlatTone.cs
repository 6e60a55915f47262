/*
 * Names three slat tones: Face, Top and Side.
 */
namespace DorroTia.Brand;

public enum SlatTone { Face, Top, Side }
