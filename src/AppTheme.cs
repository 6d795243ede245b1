using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI.ViewManagement;
using UiAccessibilitySettings = Windows.UI.ViewManagement.AccessibilitySettings;
using UiColors = Microsoft.UI.Colors;
using UiColor = Windows.UI.Color;

namespace PribeZa
{
    internal static class AppTheme
    {
        static UISettings uiSettings;
        static DispatcherQueue dispatcher;
        static bool lastSystemDark;
        static readonly List<Window> windows = [];
        static UiAccessibilitySettings accessibility;
        static bool lastHighContrast;
        static string lastHighContrastSignature = "";
        static SolidColorBrush darkWindowBrush;
        static SolidColorBrush lightWindowBrush;
        static SolidColorBrush highContrastWindowBrush;
        const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        static ResourceDictionary codeThemeColors;
        static bool codeThemeColorsFailed;
        sealed class ManagedRoot { }
        static readonly ConditionalWeakTable<FrameworkElement, ManagedRoot> managedRoots = [];

        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

        public static event Action Changed;

        public static AppThemeMode Mode =>
            AppThemePolicy.Parse(AppSetting.Instance.uiSetting.appTheme);

        // High Contrast always wins over the theme setting: while it is on,
        // darkness is judged from the system window colour.
        public static bool IsDark =>
            IsHighContrast ? SystemWindowIsDark()
                           : AppThemePolicy.IsDark(Mode, SystemIsDark());

        public static bool IsHighContrast
        {
            get
            {
                // Once the system watcher runs, the cached flag is kept
                // current; before that, read the setting live.
                if (dispatcher is not null)
                    return lastHighContrast;
                try
                {
                    accessibility ??= new UiAccessibilitySettings();
                    return accessibility.HighContrast;
                }
                catch
                {
                    return false;
                }
            }
        }

        // Window base theme to pin so that x:ThemeResource / StaticResource
        // lookups see the app's colour scheme, not the raw OS one.
        public static ElementTheme ElementTheme =>
            IsDark ? ElementTheme.Dark : ElementTheme.Light;

        public static void Set(AppThemeMode mode)
        {
            // Setting the same mode again neither saves nor repaints.
            if (Mode == mode) return;
            AppSetting.Instance.uiSetting.appTheme = AppThemePolicy.ToSetting(mode);
            AppSetting.Instance.Save();
            ApplyAll();
        }

        public static void Attach(Window window)
        {
            // Duplicates are ignored so the Closed and Activated handlers are hooked only once per
            // window.
            if (window is null || windows.Contains(window)) return;
            // The watcher has to exist before the first Apply so IsHighContrast reads the cached
            // flag from then on.
            EnsureSystemWatcher(window.DispatcherQueue);
            windows.Add(window);
            window.Closed += (s, _) =>
            {
                if (s is Window w) windows.Remove(w);
            };
            window.Activated += (s, e) =>
            {
                // Resync the frame + caption colour when a window comes to
                // the foreground: the system can change theme while the
                // window is hidden, and titlebar colours are never
                // refreshed by Windows on its own.
                if (e.WindowActivationState != WindowActivationState.Deactivated
                    && s is Window w)
                    Apply(w);
            };
            Apply(window);
        }

        static void ApplyAll()
        {
            // A copy is iterated because a Closed handler may remove a window from the list while
            // repainting.
            foreach (var window in windows.ToArray()) Apply(window);
            // Painted in-app chrome is derived from the setting directly,
            // so it must be told to re-read.
            try { Changed?.Invoke(); } catch { }
        }

        static void Apply(Window window)
        {
            // Any failure on a closing or half-built window is swallowed so one window cannot
            // block the rest.
            try
            {
                bool dark = IsDark;
                var desired = dark ? ElementTheme.Dark : ElementTheme.Light;
                if (window.Content is FrameworkElement content)
                {
                    // RequestedTheme is assigned only when it differs, since each assignment
                    // re-resolves the whole subtree's theme resources.
                    if (content.RequestedTheme != desired)
                        content.RequestedTheme = desired;
                    PaintWindowBackground(content, dark);
                }
                // A window with a custom caption also has a custom root
                // beneath its content that needs the same theme.
                if (WindowTitleBar.InnerOf(window) is FrameworkElement caption
                    && caption != window.Content)
                {
                    if (caption.RequestedTheme != desired)
                        caption.RequestedTheme = desired;
                    PaintWindowBackground(caption, dark);
                }
                var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(window);
                SetFrameDark(hwnd, dark);
                // System caption buttons need to be told the right contrast.
                if (window.ExtendsContentIntoTitleBar) ApplyCaptionButtons(window, dark);
            }
            catch { }
        }

        // Plain window background for a content/caption root that has no
        // opaque background of its own.
        static SolidColorBrush DarkWindowBrush =>
            darkWindowBrush ??= new SolidColorBrush(UiColor.FromArgb(255, 32, 32, 32));
        static SolidColorBrush LightWindowBrush =>
            lightWindowBrush ??= new SolidColorBrush(UiColors.White);

        internal static UiColor WindowBackgroundColor =>
            (IsHighContrast ? HighContrastWindowBrush()
                            : IsDark ? DarkWindowBrush : LightWindowBrush).Color;

        static void PaintWindowBackground(FrameworkElement root, bool dark)
        {
            // A root is adopted only while its background is null or fully transparent; once
            // recorded in the weak table it is repainted on every theme change, even though the
            // brush now set is no longer transparent.
            if (!managedRoots.TryGetValue(root, out _))
            {
                if (!GetBackground(root, out var existing)) return;
                if (existing is not null
                    && !(existing is SolidColorBrush { Color.A: 0 }))
                    return;
                // The weak table holds no strong reference to the root, so a root dropped with its
                // window can still be collected.
                managedRoots.Add(root, new());
            }
            SetBackground(root,
                IsHighContrast ? HighContrastWindowBrush() : dark ? DarkWindowBrush : LightWindowBrush);
        }

        static SolidColorBrush HighContrastWindowBrush()
        {
            // One brush instance is reused and only its Color updated, so every root already
            // holding it follows a high-contrast palette change.
            highContrastWindowBrush ??= new SolidColorBrush();
            highContrastWindowBrush.Color = SystemElementColor(UIElementType.Window);
            return highContrastWindowBrush;
        }

        static UiColor SystemElementColor(UIElementType type)
        {
            try
            {
                uiSettings ??= new UISettings();
                return uiSettings.UIElementColor(type);
            }
            catch { return UiColors.Black; }
        }

        static bool SystemWindowIsDark()
        {
            var color = SystemElementColor(UIElementType.Window);
            // 0x180 is 384, an average of 128 per channel: pure white (765) counts as light, a
            // 32,32,32 background (96) as dark.
            return color.R + color.G + color.B < 0x180;
        }

        static bool GetBackground(FrameworkElement element, out Brush brush)
        {
            switch (element)
            {
                case Panel panel:
                    brush = panel.Background;
                    return true;
                case Border border:
                    brush = border.Background;
                    return true;
                case Control control:
                    brush = control.Background;
                    return true;
                default:
                    brush = null;
                    return false;
            }
        }

        static void SetBackground(FrameworkElement element, Brush brush)
        {
            switch (element)
            {
                case Panel panel:
                    panel.Background = brush;
                    break;
                case Border border:
                    border.Background = brush;
                    break;
                case Control control:
                    control.Background = brush;
                    break;
            }
        }

        // The system background colour follows the "dark apps" toggle; an
        // average channel value below 128 counts as dark.
        static bool SystemIsDark()
        {
            try
            {
                uiSettings ??= new UISettings();
                var bg = uiSettings.GetColorValue(UIColorType.Background);
                return bg.R + bg.G + bg.B < 0x180;
            }
            catch { return false; }
        }

        // Windows repaints only the OS chrome when the system theme changes;
        // our RequestedTheme plumbing has to be re-asserted to follow Auto.
        static void EnsureSystemWatcher(DispatcherQueue queue)
        {
            // Only the first attached window's queue is kept; the watcher and its handlers are
            // registered exactly once for the process.
            if (dispatcher is not null) return;
            dispatcher = queue;
            lastSystemDark = SystemIsDark();
            try
            {
                accessibility ??= new UiAccessibilitySettings();
                lastHighContrast = accessibility.HighContrast;
            }
            catch { lastHighContrast = false; }
            // The signature is only taken while high contrast is on, matching
            // OnSystemColorsChanged, which stores an empty one otherwise.
            if (lastHighContrast)
                lastHighContrastSignature = HighContrastSignature();
            try
            {
                uiSettings ??= new UISettings();
                uiSettings.ColorValuesChanged += (_, _) =>
                    dispatcher.TryEnqueue(OnSystemColorsChanged);
            }
            catch { }
            try
            {
                accessibility ??= new UiAccessibilitySettings();
                accessibility.HighContrastChanged += OnHighContrastChanged;
            }
            catch { }
        }

        static void OnHighContrastChanged(UiAccessibilitySettings s, object a) =>
            dispatcher.TryEnqueue(OnSystemColorsChanged);

        static void OnSystemColorsChanged()
        {
            bool system = SystemIsDark();
            bool hc;
            try
            {
                accessibility ??= new UiAccessibilitySettings();
                hc = accessibility.HighContrast;
            }
            catch { hc = false; }
            // Both flags are compared against the old cached values before those are overwritten.
            bool systemChanged = system != lastSystemDark;
            bool hcChanged = hc != lastHighContrast;
            lastSystemDark = system;
            lastHighContrast = hc;
            // Switching between high-contrast themes keeps the flag on but
            // changes the colours, which would otherwise repaint nothing.
            string hcSignature = hc ? HighContrastSignature() : "";
            bool signatureChanged = hcSignature != lastHighContrastSignature;
            lastHighContrastSignature = hcSignature;
            // A plain system light/dark flip only matters in Auto; a fixed Light or Dark choice
            // keeps its look, though High Contrast changes always repaint.
            if (hcChanged || (hc && signatureChanged)
                || (systemChanged && Mode == AppThemeMode.Auto))
                ApplyAll();
        }

        // Combined text of four system element colours, so a change of the
        // high-contrast palette can be detected by value.
        static string HighContrastSignature() =>
            $"{SystemElementColor(UIElementType.Window)}"
            + $"{SystemElementColor(UIElementType.WindowText)}"
            + $"{SystemElementColor(UIElementType.Highlight)}"
            + $"{SystemElementColor(UIElementType.Hotlight)}";

        static void SetFrameDark(nint hwnd, bool dark)
        {
            // A window without a native handle yet is skipped.
            if (hwnd == nint.Zero) return;
            // The attribute takes a 4-byte BOOL: 1 gives a dark frame, 0 a light one.
            int value = dark ? 1 : 0;
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE,
                ref value, sizeof(int));
        }

        // Re-run the theme sync for a single tracked window.
        public static void Reapply(Window window)
        {
            if (windows.Contains(window)) Apply(window);
        }

        static void ApplyCaptionButtons(Window window, bool dark)
        {
            var bar = window.AppWindow.TitleBar;
            var fg = IsHighContrast
                ? SystemElementColor(UIElementType.WindowText)
                : dark ? UiColors.White : UiColors.Black;
            bar.ButtonForegroundColor = fg;
            bar.ButtonHoverForegroundColor = fg;
            bar.ButtonPressedForegroundColor = fg;
            // Inactive, hover and pressed colours follow dark rather than high contrast; only the
            // active foreground uses the system text colour.
            bar.ButtonInactiveForegroundColor = dark
                ? UiColor.FromArgb(255, 128, 128, 128)
                : UiColor.FromArgb(255, 144, 144, 144);
            // Alpha 26 and 51 are about 10% and 20% opacity over the caption background.
            bar.ButtonHoverBackgroundColor = dark
                ? UiColor.FromArgb(26, 255, 255, 255)
                : UiColor.FromArgb(26, 0, 0, 0);
            bar.ButtonPressedBackgroundColor = dark
                ? UiColor.FromArgb(51, 255, 255, 255)
                : UiColor.FromArgb(51, 0, 0, 0);
        }

        public static Brush Brush(string key) => Brush(key, IsDark);

        public static Brush Brush(string key, bool dark) =>
            (Resource(key, dark) ?? Fallback(key)) as Brush;

        // Plain application-resource lookup for keys without a themed entry.
        static object Fallback(string key) =>
            Application.Current?.Resources is { } fallback
            && fallback.TryGetValue(key, out var value) ? value : null;

        public static UiColor? Color(string key) => Color(key, IsDark);

        public static UiColor? Color(string key, bool dark) =>
            (Resource(key, dark) ?? Fallback(key)) is UiColor color
                ? color : default(UiColor?);

        static object Resource(string key, bool dark)
        {
            var resources = Application.Current?.Resources;
            if (resources is null) return null;
            try
            {
                // High Contrast is a first-class target: its own theme
                // dictionaries are consulted first.
                if (IsHighContrast && Find(resources, key, HighContrastNames, 0) is { } hcHit)
                    return hcHit;
                // Outside High Contrast, the code theme colours take
                // precedence over the application resources.
                if (!IsHighContrast && CodeThemeColors() is { } code)
                {
                    if (Find(code, key, dark ? DarkNames : LightNames, 0) is { } codeHit)
                        return codeHit;
                }
                return Find(resources, key, dark ? DarkNames : LightNames, 0);
            }
            catch { return null; }
        }

        static ResourceDictionary CodeThemeColors()
        {
            // A failed load is remembered so the XAML file is not parsed again on every lookup.
            if (codeThemeColors is not null || codeThemeColorsFailed)
                return codeThemeColors;
            try
            {
                codeThemeColors = new ResourceDictionary
                {
                    Source = new Uri("ms-appx:///Styles/CodeThemeColors.xaml"),
                };
            }
            catch (Exception)
            {
                codeThemeColorsFailed = true;
            }
            return codeThemeColors;
        }

        // Depth-capped walk of the theme dictionaries and their merged
        // dictionaries: the given theme names in order, then each merged
        // dictionary in reverse merge order so later merges take effect.
        static object Find(ResourceDictionary dictionary, string key,
            string[] names, int depth)
        {
            // The depth cap of 8 stops the recursion on cyclic or very deep merged dictionaries.
            if (depth > 8) return null;
            foreach (var name in names)
                if (dictionary.ThemeDictionaries.TryGetValue(name, out var theme)
                    && theme is ResourceDictionary { } themed
                    && themed.TryGetValue(key, out var hit))
                    return hit;
            // Merged dictionaries are walked from the last one back, so a later merge shadows an
            // earlier one for the same key.
            for (int i = dictionary.MergedDictionaries.Count - 1; i >= 0; i--)
                if (Find(dictionary.MergedDictionaries[i], key, names, depth + 1)
                    is { } nested)
                    return nested;
            return null;
        }

        /// <summary>
        /// Dark also checks "Default", which XAML uses as the dark theme dictionary key; light
        /// checks "Light" only.
        /// </summary>
        static readonly string[] DarkNames = ["Dark", "Default"];
        static readonly string[] LightNames = ["Light"];
        static readonly string[] HighContrastNames = ["HighContrast"];

        // Match a ContentDialog's base theme to the host drawing it: an
        // explicit owner, else the main window's theme source when the
        // dialog lives there, else the XamlRoot's content.  A dialog that
        // already has a theme of its own is left alone.
        public static void MatchDialog(ContentDialog dialog,
            FrameworkElement owner = null)
        {
            try
            {
                // A dialog with an explicit theme keeps it.
                if (dialog.RequestedTheme != ElementTheme.Default) return;
                var root = dialog.XamlRoot;
                // For the main window, ThemeSource is consulted instead of the root content, since
                // the custom caption root may sit above the content.
                var host = owner ?? ((root is not null && App.MainWindow
                            is { } window && root == window.Content?.XamlRoot)
                        ? window.ThemeSource
                        : root?.Content as FrameworkElement);
                if (host is null) return;
                // ActualTheme is copied once; the dialog does not follow later theme changes while
                // it is open.
                dialog.RequestedTheme = host.ActualTheme;
            }
            catch { }
        }
    }

    // Three-way theme setting; Auto follows the system.
    internal enum AppThemeMode
    {
        Auto,
        Light,
        Dark,
    }

    // Pure: the theme name, the settings string, and the display labels.
    internal static class AppThemePolicy
    {
        // Any value other than Light/Dark — including nothing yet stored —
        // follows the system.
        public static AppThemeMode Parse(string value) =>
            value switch
            {
                "Light" => AppThemeMode.Light,
                "Dark" => AppThemeMode.Dark,
                _ => AppThemeMode.Auto,
            };

        /// <summary>
        /// Any other value is written as "Auto", which Parse reads back as Auto as well.
        /// </summary>
        public static string ToSetting(AppThemeMode mode) =>
            mode switch
            {
                AppThemeMode.Light => "Light",
                AppThemeMode.Dark => "Dark",
                _ => "Auto",
            };

        public static string Label(AppThemeMode mode) =>
            mode switch
            {
                AppThemeMode.Light => "ライト",
                AppThemeMode.Dark => "ダーク",
                _ => "自動",
            };

        public static bool IsDark(AppThemeMode mode, bool systemDark) =>
            mode switch
            {
                AppThemeMode.Light => false,
                AppThemeMode.Dark => true,
                _ => systemDark,
            };
    }
}
