/*
 * Immutable record of size, optional position, topmost flag and opacity, each with a default.
 */
namespace Weltaria.Live;

internal sealed record Preferences(
    double Width = 420,
    double Height = 380,
    double? Left = null,
    double? Top = null,
    bool Topmost = true,
    double Opacity = 0.94);
