/*
 * Which interface the player gets: the desktop HUD, or the touch frame laid out for a phone or a
 * tablet, with the screen's safe insets, corner radius and scale (pixels per point). The kind comes
 * from, in order: a layout forced by code (Force), a simulated device profile (Simulate), the
 * launch options (-touchLayout phone|tablet, -phoneProfile <profile>, -uiLayout), and finally the
 * running device: a desktop player is the desktop; a phone or tablet is told by its screen. A
 * profile describes a real device in points, so a desktop window can stand in for it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Torlavex.UI
{
    public static class InterfaceLayout
    {
        public enum Kind { Desktop, Phone, Tablet }

        /// Distances from the screen's edges that the interface keeps clear, in points.
        public readonly struct Insets
        {
            public readonly float Top, Right, Bottom, Left;
            public Insets(float top, float right, float bottom, float left) { Top = top; Right = right; Bottom = bottom; Left = left; }
            public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0:0.#},{1:0.#},{2:0.#},{3:0.#}", Top, Right, Bottom, Left);
        }

        /// A device's screen in points, as the interface lays out on it. A null Model is an Android device.
        public readonly struct Profile
        {
            public readonly string Name;
            public readonly float Width, Height, Scale;
            public readonly Insets Safe;
            public readonly Kind Layout;
            public readonly float Corner;
            public readonly string Model;
            public Profile(string name, float width, float height, float scale, Insets safe, Kind layout, float corner, string model)
            {
                Name = name; Width = width; Height = height; Scale = scale; Safe = safe; Layout = layout; Corner = corner; Model = model;
            }
            public override string ToString() => Name;
            /// Wider than tall.
            public bool Landscape => Width >= Height;
            /// The screen in physical pixels: points times scale.
            public int PixelWidth => UnityEngine.Mathf.RoundToInt(Width * Scale);
            public int PixelHeight => UnityEngine.Mathf.RoundToInt(Height * Scale);
        }

        /// The known devices, landscape, in points.
        public static readonly IReadOnlyList<Profile> Profiles = new[]
        {
            new Profile("iphone-xs-landscape", 812, 375, 3, new Insets(0, 44, 21, 44), Kind.Phone, 39, "iPhone11,2"),
            new Profile("iphone-xs-max-landscape", 896, 414, 3, new Insets(0, 44, 21, 44), Kind.Phone, 39, "iPhone11,6"),
            new Profile("iphone14-landscape", 844, 390, 3, new Insets(0, 47, 21, 47), Kind.Phone, 47.33f, "iPhone14,7"),
            new Profile("iphone15-landscape", 852, 393, 3, new Insets(0, 59, 21, 59), Kind.Phone, 55, "iPhone15,4"),
            new Profile("iphone16-landscape", 852, 393, 3, new Insets(0, 59, 21, 59), Kind.Phone, 55, "iPhone17,3"),
            new Profile("iphone17-landscape", 874, 402, 3, new Insets(0, 62, 20, 62), Kind.Phone, 62, "iPhone18,3"),
            new Profile("iphone17-pro-max-landscape", 956, 440, 3, new Insets(0, 62, 20, 62), Kind.Phone, 62, "iPhone18,2"),
            new Profile("iphone17-pro-max-landscape-right", 956, 440, 3, new Insets(0, 62, 20, 62), Kind.Phone, 62, "iPhone18,2"),
            new Profile("ipad-mini-landscape", 1133, 744, 2, new Insets(24, 0, 20, 0), Kind.Tablet, 21.5f, "iPad14,1"),
            new Profile("ipad-air-landscape", 1180, 820, 2, new Insets(24, 0, 20, 0), Kind.Tablet, 18, "iPad13,16"),
            new Profile("ipad-pro-11-landscape", 1194, 834, 2, new Insets(24, 0, 20, 0), Kind.Tablet, 18, "iPad13,4"),
            new Profile("ipad-pro-13-landscape", 1366, 1024, 2, new Insets(24, 0, 20, 0), Kind.Tablet, 18, "iPad13,8"),
            new Profile("ipad-pro-129-landscape", 1366, 1024, 2, new Insets(24, 0, 20, 0), Kind.Tablet, 18, "iPad8,11"),
            new Profile("android-small-landscape", 640, 360, 2, new Insets(0, 0, 0, 24), Kind.Phone, 16, null),
            new Profile("android-small-landscape-right", 640, 360, 2, new Insets(0, 24, 0, 0), Kind.Phone, 16, null),
            new Profile("android-s10-landscape", 760, 360, 3.5f, new Insets(0, 0, 0, 38), Kind.Phone, 20, null),
            new Profile("android-pixel8-landscape", 915, 412, 2.625f, new Insets(0, 0, 0, 47), Kind.Phone, 24, null),
            new Profile("android-pixel8-landscape-right", 915, 412, 2.625f, new Insets(0, 47, 0, 0), Kind.Phone, 24, null),
            new Profile("android-fold-cover-landscape", 882, 344, 3, new Insets(0, 0, 0, 30), Kind.Phone, 20, null),
            new Profile("android-fold-landscape", 882, 690, 2.625f, new Insets(0, 0, 0, 24), Kind.Tablet, 26, null),
        };

        /// The profile names, for messages.
        public static string KnownProfiles => string.Join(", ", Profiles.Select(p => p.Name));

        public static Profile? Find(string name)
        {
            foreach (var p in Profiles) if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) return p;
            return null;
        }

        static bool launchRead;
        static Profile? launchProfile;
        static Kind? launchKind;
        static Kind detected;
        static bool? startedOnTouch;

        static void ReadLaunch()
        {
            if (launchRead) return;
            launchRead = true;
            launchProfile = Find(LaunchArguments.Value("-phoneProfile"));
            launchKind = KindNamed(LaunchArguments.Value("-touchLayout")) ?? KindNamed(LaunchArguments.Value("-uiLayout"))
                ?? launchProfile?.Layout;
            Simulated = launchProfile;
            detected = Detect();
        }

        static Kind? KindNamed(string name) => name?.ToLowerInvariant() switch
        {
            "phone" => Kind.Phone,
            "tablet" => Kind.Tablet,
            "desktop" => Kind.Desktop,
            _ => null,
        };

        /// The profile the launch asked for (-phoneProfile), or null.
        public static Profile? LaunchProfile { get { ReadLaunch(); return launchProfile; } }

        static Profile? simulated;
        /// The device profile the interface is laid out for instead of the screen, or null.
        public static Profile? Simulated { get { ReadLaunch(); return simulated; } private set => simulated = value; }
        public static void Simulate(Profile? profile) { ReadLaunch(); Simulated = profile; }

        /// A kind set by code, ahead of everything else; null gives the choice back.
        public static Kind? Forced { get; private set; }
        public static void Force(Kind? kind) => Forced = kind;

        public static Kind Current
        {
            get
            {
                ReadLaunch();
                return Forced ?? Simulated?.Layout ?? launchKind ?? detected;
            }
        }

        public static bool Touch => Current != Kind.Desktop;
        public static bool Tablet => Current == Kind.Tablet;
        public static bool Phone => Current == Kind.Phone;

        /// Whether the device is a phone or a tablet: a mobile player, or a launch as one.
        public static bool PhoneOrTablet
        {
            get { ReadLaunch(); return Application.isMobilePlatform || launchKind is Kind.Phone or Kind.Tablet; }
        }

        /// An Android device: the simulated one when there is one (a null Model), else the platform.
        public static bool Android => Simulated is { } p ? p.Model == null : Application.platform == RuntimePlatform.Android;

        /// Whether the launch was on a touch layout; fixed at the first read.
        public static bool StartedOnTouch => startedOnTouch ??= Touch;

        /// Takes the layout as it is now as the one the launch started on.
        public static bool SetStartedOnTouch() => (startedOnTouch = Touch).Value;

        /// The touch frame of version 5, which touch layouts get unless -touchFrame v4 asks for the older one.
        public static bool NewTouchFrame => Touch && LaunchArguments.Value("-touchFrame") != "v4";

        /// Reads the device again (an orientation or window change).
        public static void Refresh()
        {
            ReadLaunch();
            detected = Detect();
        }

        static Kind Detect()
        {
            if (!Application.isMobilePlatform) return Kind.Desktop;
            float scale = DeviceScale();
            float inches = Screen.dpi > 0 ? Mathf.Sqrt(Screen.width * Screen.width + Screen.height * Screen.height) / Screen.dpi : 0f;
            return ChooseFor(Screen.width / scale, Screen.height / scale, inches, true, SystemInfo.deviceModel);
        }

        /// The kind a screen of this size in points and this diagonal in inches gets: on a phone or
        /// tablet, a tablet from 7 inches or 600 points on the short side; elsewhere the desktop,
        /// unless the window is too narrow for it.
        public static Kind ChooseFor(float width, float height, float inches, bool mobile, string model = null)
        {
            float shortSide = Mathf.Min(width, height);
            if (mobile || (model != null && model.StartsWith("iP", StringComparison.Ordinal)))
                return inches >= 7f && !float.IsInfinity(inches) || shortSide >= 600f ? Kind.Tablet : Kind.Phone;
            return shortSide < 480f ? Kind.Phone : Kind.Desktop;
        }

        /// Whether the tablet size classes fit: a tablet at least TabletSizesFrom points wide (or
        /// not laid out yet).
        public static bool TabletSizesFor(Kind kind, float width) => kind == Kind.Tablet && (width <= 0f || width >= TabletSizesFrom);
        const float TabletSizesFrom = 900f;

        static float DeviceScale()
        {
            if (Screen.dpi <= 0) return 1f;
            float scale = Screen.dpi / (Application.platform == RuntimePlatform.Android ? 160f : 163f);
            return Mathf.Max(1f, Mathf.Round(scale * 4f) / 4f);
        }

        /// Pixels a point: -uiScale when given; the window fitted to a simulated device; the
        /// device's density on a phone or tablet; on the desktop the screen's dpi over 96.
        public static float Scale()
        {
            ReadLaunch();
            var manual = LaunchArguments.Value("-uiScale");
            if (manual != null && float.TryParse(manual, NumberStyles.Float, CultureInfo.InvariantCulture, out float set) && set > 0f)
                return set;
            if (Simulated is { } p) return WindowScale(Screen.width, p);
            if (Application.isMobilePlatform) return DeviceScale();
            return Screen.dpi > 0 ? Mathf.Max(1f, Mathf.Round(Screen.dpi / 96f * 4f) / 4f) : 1f;
        }

        /// The scale that fits the profile's width into a window this many pixels wide.
        public static float WindowScale(float screenWidth, Profile profile) => profile.Width > 0f ? screenWidth / profile.Width : 1f;
        /// Window pixels per device point for the largest window of the device's shape a desk of this size holds.
        public static float DeviceWindowFit(Profile device, int deskWidth, int deskHeight) => Mathf.Min(deskWidth / device.Width, deskHeight / device.Height);
        public static bool ScaleFits(float scale, float screenWidth, Profile profile) => Mathf.Abs(scale - WindowScale(screenWidth, profile)) < 0.01f;
        /// Whether the launch profile sets the scale (no -uiScale by hand).
        public static bool ProfileSetsScale => LaunchProfile.HasValue && !LaunchArguments.Has("-uiScale");
        public static bool ScaleWarned;

        /// The safe insets in points at this scale: a simulated device's own, else the screen's safe area.
        public static Insets SafeInsets(float scale)
        {
            if (Simulated is { } p) return p.Safe;
            scale = Mathf.Max(0.01f, scale);
            Rect safe = Screen.safeArea;
            return new Insets((Screen.height - safe.yMax) / scale, (Screen.width - safe.xMax) / scale, safe.yMin / scale, safe.xMin / scale);
        }

        /// The screen's corner radius in points: a simulated device's; none on a screen that does not tell.
        public static float CornerRadius(float scale) => Simulated is { } p ? p.Corner : 0f;
    }
}
