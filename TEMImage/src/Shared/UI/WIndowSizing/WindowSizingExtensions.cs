using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;

namespace TEMImage.Shared.UI.WIndowSizing
{
    public static class WindowSizingExtensions
    {
        /// <summary>
        /// Shrinks Width/Height if they would exceed the screen the window
        /// is most likely to open on (owner's screen, else primary).
        /// Call before ShowDialog / Show.
        /// </summary>
        public static void ConstrainToScreen(this Window window, double desiredWidth, double desiredHeight, Window? owner = null)
        {
            var screens = window.Screens;
            var screen = (owner is not null
                ? screens.ScreenFromWindow(owner)
                : null) ?? screens.Primary;

            // Without a screen the desired size is applied unclamped.
            if (screen is null) // headless / no screens
            {
                window.Width = desiredWidth;
                window.Height = desiredHeight;
                return;
            }

            // WorkingArea is in physical pixels; Width/Height are in logical pixels.
            double scale = screen.Scaling;
            // Example: a 3840-pixel-wide working area at 1.5 scaling gives a 2560 logical-pixel
            // maximum.
            double maxWidth = screen.WorkingArea.Width / scale;
            double maxHeight = screen.WorkingArea.Height / scale;

            // Guarantee it never exceeds the usable area.
            window.MaxWidth = maxWidth;
            window.MaxHeight = maxHeight;

            window.Width = Math.Min(desiredWidth, maxWidth);
            window.Height = Math.Min(desiredHeight, maxHeight);
        }

        /// <summary>
        /// Like ConstrainToScreen, but shrinks BOTH dimensions by the same
        /// factor so the window keeps its aspect ratio. Never scales up
        /// beyond the requested size.
        /// </summary>
        public static void ConstrainToScreenUniformly(this Window window, double desiredWidth, double desiredHeight, Window? owner = null)
        {
            var screens = window.Screens;
            var screen = (owner is not null
                ? screens.ScreenFromWindow(owner)
                : null) ?? screens.Primary;

            if (screen is null) // headless / no screens
            {
                window.Width = desiredWidth;
                window.Height = desiredHeight;
                return;
            }

            // WorkingArea is in physical pixels; Width/Height are logical pixels.
            double scale = screen.Scaling;
            double maxWidth = screen.WorkingArea.Width / scale;
            double maxHeight = screen.WorkingArea.Height / scale;

            // One uniform factor ≤ 1 so neither dimension distorts.
            double factor = Math.Min(1.0, Math.Min(maxWidth / desiredWidth, maxHeight / desiredHeight));

            window.MaxWidth = maxWidth;
            window.MaxHeight = maxHeight;

            window.Width = desiredWidth * factor;
            window.Height = desiredHeight * factor;
        }

        /// <summary>
        /// Live clamp: compares against the current screen and re-fits the
        /// window when it has moved to a different screen.
        /// </summary>
        public static Screen ConstrainToScreen(this Window window, Screen? lastScreen = null)
        {
            var screens = window.Screens;
            var screen = screens.ScreenFromWindow(window) ?? screens.Primary;
            // Returns null despite the non-nullable return type; callers must check it.
            if (screen is null) return null!;

            // Reference comparison decides; a different Screen instance for the same display
            // re-clamps anyway, which is harmless.
            if (lastScreen == screen) return screen; // same screen as last time, nothing to do

            double scale = screen.Scaling;
            double maxWidth = screen.WorkingArea.Width / scale;
            double maxHeight = screen.WorkingArea.Height / scale;

            window.MaxWidth = maxWidth;
            window.MaxHeight = maxHeight;
            // Only shrinks the current size, never grows it back on a larger screen.
            window.Width = Math.Min(window.Width, maxWidth);
            window.Height = Math.Min(window.Height, maxHeight);

            return screen;
        }
    }
}
