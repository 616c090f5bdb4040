/*
 * Holds the colormap, colour-bar range and DOI-mask display settings behind one static entry
 * point. Each setter checks its input and compares it with the value already in
 * UserSettings.Instance. Only on a real change does it write the new value and publish. Publishing
 * raises SettingsChanged with the kind of change, then PersistRequested, so views react before the
 * store is asked to save. A setter returns true only when it stored something new, so callers can
 * skip redraws on false.
 */
using Ookii.Dialogs.Wpf;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using OxyPlot.Wpf;
using SkiaSharp;

namespace TEMImager.Helper
{
    public sealed class PlotDisplaySettingsChangedEventArgs : EventArgs
    {
        public PlotDisplaySettingsChangedEventArgs(PlotDisplaySettingsChangeKind changeKind)
        {
            ChangeKind = changeKind;
        }

        public PlotDisplaySettingsChangeKind ChangeKind { get; }
    }

    public static class PlotDisplaySettingsBus
    {
        public static event EventHandler<PlotDisplaySettingsChangedEventArgs>? SettingsChanged;
        public static event Action? PersistRequested;

        public static bool SetColormap(string colormapName)
        {
            // Null, empty or whitespace names are refused. The ordinal match means a name
            // differing only in letter case counts as a change and is stored.
            if (string.IsNullOrWhiteSpace(colormapName))
            {
                return false;
            }

            UserSettings settings = UserSettings.Instance;
            if (string.Equals(settings.ColorbarSettings.SelectedColormapName, colormapName, StringComparison.Ordinal))
            {
                return false;
            }

            settings.ColorbarSettings.SelectedColormapName = colormapName;
            Publish(PlotDisplaySettingsChangeKind.Colormap);
            return true;
        }

        public static bool SetRange(double minValue, double maxValue)
        {
            // Only finite values with 0 < min < max are accepted: (0, 10) and (5, 5) return false,
            // while (1, 200) is stored unless both bounds already hold exactly those values.
            if (double.IsNaN(minValue) || double.IsInfinity(minValue) ||
                double.IsNaN(maxValue) || double.IsInfinity(maxValue) ||
                minValue <= 0.0 || maxValue <= minValue)
            {
                return false;
            }

            UserSettings settings = UserSettings.Instance;
            if (settings.ColorbarSettings.MinValue.Equals(minValue) &&
                settings.ColorbarSettings.MaxValue.Equals(maxValue))
            {
                return false;
            }

            settings.ColorbarSettings.MinValue = minValue;
            settings.ColorbarSettings.MaxValue = maxValue;
            Publish(PlotDisplaySettingsChangeKind.Range);
            return true;
        }

        public static bool SetDoiMaskVisibility(bool showDoiMask)
        {
            UserSettings settings = UserSettings.Instance;
            if (settings.ModelBarSettings.ShowDoiMask == showDoiMask)
            {
                return false;
            }

            settings.ModelBarSettings.ShowDoiMask = showDoiMask;
            Publish(PlotDisplaySettingsChangeKind.DoiMaskVisibility);
            return true;
        }

        public static bool SetDoiMaskOpacityPercent(int opacityPercent)
        {
            // Clamping happens before the comparison, so 150 is stored as 100, and a later call
            // with 120 returns false because it also clamps to 100.
            int clampedOpacity = Math.Clamp(opacityPercent, 0, 100);
            UserSettings settings = UserSettings.Instance;
            if (settings.ModelBarSettings.DoiMaskOpacityPercent == clampedOpacity)
            {
                return false;
            }

            settings.ModelBarSettings.DoiMaskOpacityPercent = clampedOpacity;
            Publish(PlotDisplaySettingsChangeKind.DoiMaskOpacity);
            return true;
        }

        /// <summary>
        /// The two invocations are guarded separately so a throwing SettingsChanged handler cannot
        /// stop PersistRequested. A throwing handler still skips any later handlers of the same
        /// event.
        /// </summary>
        private static void Publish(PlotDisplaySettingsChangeKind changeKind)
        {
            try
            {
                SettingsChanged?.Invoke(null, new PlotDisplaySettingsChangedEventArgs(changeKind));
            }
            catch
            {
                // Keep settings updates resilient even if a subscriber misbehaves.
            }

            try
            {
                PersistRequested?.Invoke();
            }
            catch
            {
            }
        }
    }
}
