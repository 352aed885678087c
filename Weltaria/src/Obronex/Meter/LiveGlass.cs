/*
 * Puts a DWM system backdrop behind WPF windows when NativeSupported holds, keeping per-window
 * settings in an Appearance. Configure must run before the window's handle exists, because the
 * backdrop and the stored opacity are applied in its SourceInitialized handler. With
 * preserveLayered, the window keeps its own transparency. Refresh then keeps a separate borderless
 * window carrying the material, sized and stacked directly beneath it. Otherwise the window itself
 * gets WindowChrome and the backdrop. SetOpacity paints translucency into the root Border's brush
 * instead of Window.Opacity.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;

namespace Obronex.Meter;

internal static class LiveGlass
{
    /// <summary>
    /// Weak keys let an entry live only as long as its window. Windows never passed to Configure
    /// have no entry, so IsNative is false, SetClickThrough and Refresh do nothing, and SetOpacity
    /// falls back to Window.Opacity.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, Appearance> Windows = new();

    private sealed class Appearance
    {
        /// <summary>
        /// Starts as NativeSupported. It is then overwritten with ApplyBackdrop's result for the
        /// window, or in layered mode for the backdrop window. Once it is false, Refresh returns at
        /// its first guard.
        /// </summary>
        internal bool Native;
        internal bool Layered;
        internal bool ClickThrough;
        internal Window? Backdrop;
        internal bool LayeredBackdrop = true;
        internal double Opacity = 0.90;
    }

    internal static bool NativeSupported =>
        OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22621) && !SystemParameters.HighContrast;

    internal static bool IsNative(Window window) => Windows.TryGetValue(window, out var appearance) && appearance.Native;

    internal static void Configure(Window window, bool preserveLayered = false, bool layeredBackdrop = true)
    {
        var appearance = Windows.GetOrCreateValue(window);
        appearance.Native = NativeSupported;
        appearance.Layered = preserveLayered;
        appearance.LayeredBackdrop = layeredBackdrop;
        // AllowsTransparency cannot be changed after the window is shown, which is another reason
        // Configure must come first.
        if (appearance.Native && !preserveLayered)
        {
            window.AllowsTransparency = false;
            // DWM owns the rounded, resizable outer frame. WindowChrome also caps
            // HwndSource.CompositionTarget's clear color before the hosted Mica
            // visual can fully reveal it, restoring the exposed square corner.
            Chrome(window, 4);
        }
        // Opacity is applied only after Native holds DWM's answer, because SetOpacity chooses its
        // brush from Native.
        window.SourceInitialized += (_, _) =>
        {
            if (appearance.Native && !preserveLayered) { ClearComposition(window); appearance.Native = WindowAppearance.ApplyBackdrop(window); }
            SetOpacity(window, appearance.Opacity);
        };
        if (preserveLayered)
        {
            window.IsVisibleChanged += (_, _) => Refresh(window);
            window.LocationChanged += (_, _) => Refresh(window);
            window.SizeChanged += (_, _) => Refresh(window);
            window.StateChanged += (_, _) => Refresh(window);
            window.Closed += (_, _) => { appearance.Backdrop?.Close(); appearance.Backdrop = null; };
        }
    }

    /// <summary>
    /// CaptionHeight 0 leaves no draggable caption. The backdrop window passes 0 as its resize
    /// border, so only the real window can be resized.
    /// </summary>
    private static void Chrome(Window window, int resize) =>
        WindowChrome.SetWindowChrome(window, new WindowChrome
        {
            CaptionHeight = 0,
            ResizeBorderThickness = new Thickness(resize),
            GlassFrameThickness = WindowChrome.GlassFrameCompleteThickness,
            CornerRadius = new CornerRadius(14),
            UseAeroCaptionButtons = false
        });

    private static void ClearComposition(Window window) => HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper(window).Handle)?.CompositionTarget?.BackgroundColor = Colors.Transparent;

    /// <summary>
    /// Only records the flag and re-syncs, without changing hit-testing. In layered mode,
    /// click-through hides the backdrop window.
    /// </summary>
    internal static void SetClickThrough(Window window, bool enabled)
    {
        if (!Windows.TryGetValue(window, out var appearance)) return;
        appearance.ClickThrough = enabled;
        Refresh(window);
    }

    internal static nint BackdropHandle(Window window) =>
        Windows.TryGetValue(window, out var appearance) && appearance.Backdrop is { } backdrop
            ? new System.Windows.Interop.WindowInteropHelper(backdrop).Handle
            : 0;

    internal static void Refresh(Window window)
    {
        if (!Windows.TryGetValue(window, out var appearance) || !appearance.Layered || !appearance.Native) return;
        if (!appearance.LayeredBackdrop) { appearance.Backdrop?.Hide(); return; }
        if (!window.IsVisible || window.WindowState == WindowState.Minimized || appearance.ClickThrough) { appearance.Backdrop?.Hide(); return; }
        // Created on first need at the window's bounds. Math.Max(1, …) stops an unmeasured window,
        // whose ActualWidth is 0, from producing a zero-size backdrop.
        if (appearance.Backdrop is null)
        {
            var backdrop = new Window
            {
                WindowStyle = WindowStyle.None,
                Background = Brushes.Transparent,
                ShowInTaskbar = false,
                ShowActivated = false,
                ResizeMode = ResizeMode.NoResize,
                Width = Math.Max(1, window.ActualWidth),
                Height = Math.Max(1, window.ActualHeight),
                Left = window.Left,
                Top = window.Top
            };
            Chrome(backdrop, 0);
            // Show raises this handler before returning, so by the Native check below, the
            // backdrop's own ApplyBackdrop result has replaced Native.
            backdrop.SourceInitialized += (_, _) => { ClearComposition(backdrop); appearance.Native = WindowAppearance.ApplyBackdrop(backdrop); };
            appearance.Backdrop = backdrop;
        }
        appearance.Backdrop.Topmost = window.Topmost;
        if (!appearance.Backdrop.IsVisible) appearance.Backdrop.Show();
        // If DWM refused the material, the backdrop is hidden and the window is repainted with the
        // opaque fallback. Later Refresh calls stop at the first guard.
        if (!appearance.Native) { appearance.Backdrop.Hide(); SetOpacity(window, appearance.Opacity); return; }
        // Keep this invisible window exactly behind the real Mica mandala.
        // Owner/parent or app-layer calls are unreliable while WebView2 resizes;
        // the direct Z-order operation preserves style and opacity.
        var hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        // GetWindowRect returns device-pixel screen bounds, so no DIP conversion is needed.
        // Inserting after the window's handle stacks the backdrop directly below it. For example,
        // left 100 and right 500 give width 400. If the call fails, the backdrop stays where it
        // was.
        if (GetWindowRect(hwnd, out var b)) SetWindowPos(new System.Windows.Interop.WindowInteropHelper(appearance.Backdrop).Handle, hwnd, b.Left, b.Top, b.Right - b.Left, b.Bottom - b.Top, SwpNoActivate | SwpNoOwnerZOrder);
    }

    private const uint SwpNoActivate = 0x0010, SwpNoOwnerZOrder = 0x0200;
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint handle, out Bounds bounds);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint handle, nint after, int x, int y, int width, int height, uint flags);
    private struct Bounds { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// In high contrast, returns the flat, untinted color. Otherwise builds a top-to-bottom
    /// gradient from alpha + 20 down to alpha, capped at 255: the default 190 gives 210 to 190, and
    /// 250 gives 255 to 250.
    /// </summary>
    internal static Brush Surface(string hex = "#182639", byte alpha = 190)
    {
        var color = (Color)ColorConverter.ConvertFromString(hex);
        if (SystemParameters.HighContrast) return new SolidColorBrush(color);
        // Stronger vertical contrast keeps the card edge and material readable over busy photos.
        var stops = new GradientStopCollection();
        stops.Add(new GradientStop(Color.FromArgb((byte)Math.Min(255, alpha + 20), color.R, color.G, color.B), 0));
        stops.Add(new GradientStop(Color.FromArgb(alpha, color.R, color.G, color.B), 1));
        return LivePalette.Theme(new LinearGradientBrush(stops, 90));
    }

    /// <summary>
    /// For windows Configure never saw, the value goes straight to Window.Opacity without clamping.
    /// Otherwise it is clamped, so 0.1 is stored as 0.25.
    /// </summary>
    internal static void SetOpacity(Window window, double opacity)
    {
        if (!Windows.TryGetValue(window, out var appearance)) { window.Opacity = opacity; return; }
        appearance.Opacity = Math.Clamp(opacity, 0.25, 1.0);
        // Native material already owns the translucency. Changing the whole window's
        // WPF opacity makes DWM composite the WebView surface too, which clears the
        // animated mandala to a flat rectangle. Keep the shell opaque and paint the tint.
        window.Opacity = 1;
        if (window.Content is not Border shell) return;
        // When the OS supports the material but DWM refused it, an opaque solid fallback is used.
        // Otherwise an editable copy of the current background, or the default Surface, carries
        // the tint, so frozen resource brushes are never written.
        Brush brush = NativeSupported && !appearance.Native ? LivePalette.Brush("#121D2F") : LivePalette.Editable(shell.Background ?? Surface());
        brush.Opacity = SystemParameters.HighContrast || (NativeSupported && !appearance.Native) ? 1 : appearance.Opacity;
        shell.Background = brush;
    }
}
