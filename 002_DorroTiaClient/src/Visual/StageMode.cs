/*
 * Defines the two stage modes used by visuals: idle and active.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using DorroTia.Client.Core;

namespace DorroTia.Client.Visual;

public enum StageMode { Idle, Active }
