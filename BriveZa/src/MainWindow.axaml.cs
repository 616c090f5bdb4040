/*
 * Hosts the main window as a Dock host window, translating Dock's position, size and window-state
 * requests into the Avalonia window's own properties, and shows the view model's welcome gift once
 * the window opens. The same file holds a record that decides from command-line arguments and
 * environment variables whether a multi-chart benchmark is requested and with which settings.
 * TryCreate returns null when neither the enabling switch nor a chart count is given. Otherwise it
 * validates the chart count and scenario and reads the timing values, throwing on invalid input.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using MITEVEX.Core.Views.Controls;
using Dock.Model.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using MITEVEX.Core.Views.Behaviors;
using MITEVEX.ViewModels.ViewModels;
using MITEVEX.Views.Behaviors;
using MITEVEX.Views.Views;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.ComponentModel;


namespace BriveZa;

public partial class MainWindow : CustomWindow, IHostWindow
{
    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // The welcome gift is shown only when the DataContext is a MainViewModel; any other
        // context opens without it.
        if (DataContext is MainViewModel vm)
        {
            vm.ShowWelcomeGift();
        }
    }

    public MainWindow()
    {
        InitializeComponent();
    }

    public IHostWindowState? HostWindowState
    {
        get;
    }

    public bool IsTracked { get; set; }
    public IDockWindow? Window { get; set; }

    public void Present(bool isDialog)
    {
    }

    public void Exit()
    {
    }

    public void SetPosition(double x, double y)
    {
        // NaN for either coordinate leaves the position unchanged; otherwise both values are
        // truncated toward zero, so 120.9 becomes 120.
        if (double.IsNaN(x) || double.IsNaN(y))
        {
            return;
        }

        Position = new PixelPoint((int) x, (int) y);
    }

    public void GetPosition(out double x, out double y)
    {
        x = Position.X;
        y = Position.Y;
    }

    public void SetSize(double width, double height)
    {
        // Each dimension is checked on its own, so SetSize(800, NaN) changes only the width.
        if (!double.IsNaN(width))
        {
            Width = width;
        }

        if (!double.IsNaN(height))
        {
            Height = height;
        }
    }

    public void GetSize(out double width, out double height)
    {
        width = Width;
        height = Height;
    }

    public void SetTitle(string title)
    {
    }

    public void SetLayout(IDock? layout)
    {
    }

    public void SetWindowState(DockWindowState windowState)
    {
        // Values outside the four known states keep the current window state.
        WindowState = windowState switch
        {
            DockWindowState.Normal => Avalonia.Controls.WindowState.Normal,
            DockWindowState.Minimized => Avalonia.Controls.WindowState.Minimized,
            DockWindowState.Maximized => Avalonia.Controls.WindowState.Maximized,
            DockWindowState.FullScreen => Avalonia.Controls.WindowState.FullScreen,
            _ => WindowState
        };
    }

    public DockWindowState GetWindowState()
    {
        return WindowState switch
        {
            Avalonia.Controls.WindowState.Normal => DockWindowState.Normal,
            Avalonia.Controls.WindowState.Minimized => DockWindowState.Minimized,
            Avalonia.Controls.WindowState.Maximized => DockWindowState.Maximized,
            Avalonia.Controls.WindowState.FullScreen => DockWindowState.FullScreen,
            _ => DockWindowState.Normal
        };
    }

    public void SetActive()
    {
        // Restores a minimized window to Normal before activating it; other states are left as
        // they are.
        if (WindowState == Avalonia.Controls.WindowState.Minimized)
        {
            WindowState = Avalonia.Controls.WindowState.Normal;
        }

        Activate();
    }
}

internal sealed record MultiChartBenchmarkOptions(int ChartCount, string Scenario, double WarmupSeconds, double DurationSeconds, double Frequency)
{
    private static readonly int[] SupportedChartCounts = [0, 1, 2, 4, 8];
    private static readonly string[] SupportedScenarios = ["steady", "pan", "axis", "resize"];

    public static MultiChartBenchmarkOptions? TryCreate()
    {
        var arguments = Environment.GetCommandLineArgs();
        // The benchmark is requested by the exact switch, by the variable set to 1, or by
        // supplying a count through an argument or a variable; the argument takes precedence over
        // the variable.
        var explicitlyEnabled = Array.Exists(arguments, value => StringComparer.Ordinal.Equals(value, "--chart-benchmark-2x2"))
                                || IsEnabled("IXNOREN_CHART_BENCHMARK_2X2");
        var countText = ReadArgument(arguments, "--chart-benchmark-count")
                        ?? Environment.GetEnvironmentVariable("IXNOREN_CHART_BENCHMARK_COUNT");
        if (!explicitlyEnabled && string.IsNullOrWhiteSpace(countText))
        {
            return null;
        }

        // With only the switch given, the count defaults to 4. The empty-benchmark variable then
        // overrides any parsed count with 0, though an unparsable count still throws first.
        var chartCount = string.IsNullOrWhiteSpace(countText) ? 4 : ParseInt(countText, "chart count");
        if (IsEnabled("IXNOREN_CHART_BENCHMARK_EMPTY"))
        {
            chartCount = 0;
        }

        if (!Array.Exists(SupportedChartCounts, count => count == chartCount))
        {
            throw new ArgumentOutOfRangeException("count",
                $"Chart count must be one of {string.Join(", ", SupportedChartCounts)}.");
        }

        // The scenario is trimmed and lower-cased before the ordinal check, so ' Pan ' is accepted
        // as 'pan'. For example, '--chart-benchmark-count 2' alone yields 2 charts, steady, a 30 s
        // warmup, a 60 s duration and a frequency of 60.
        var scenario = (ReadArgument(arguments, "--chart-benchmark-scenario")
                        ?? Environment.GetEnvironmentVariable("IXNOREN_CHART_BENCHMARK_SCENARIO")
                        ?? "steady").Trim().ToLowerInvariant();
        if (!Array.Exists(SupportedScenarios, value => StringComparer.Ordinal.Equals(value, scenario)))
        {
            throw new ArgumentOutOfRangeException(nameof(scenario),
                $"Scenario must be one of {string.Join(", ", SupportedScenarios)}.");
        }

        return new MultiChartBenchmarkOptions(
            chartCount,
            scenario,
            ParsePositiveDouble("IXNOREN_CHART_BENCHMARK_WARMUP_SECONDS", 30),
            ParsePositiveDouble("IXNOREN_CHART_BENCHMARK_DURATION_SECONDS", scenario == "steady" ? 60 : 30),
            ParsePositiveDouble("IXNOREN_CHART_BENCHMARK_FREQUENCY", 60));
    }

    private static bool IsEnabled(string name) =>
        StringComparer.OrdinalIgnoreCase.Equals(Environment.GetEnvironmentVariable(name), "1");

    private static string? ReadArgument(string[] arguments, string name)
    {
        // Accepts both the 'name=value' and 'name value' forms and returns the first match; a bare
        // name as the last argument has no value and is skipped.
        for (var index = 0; index < arguments.Length; index++)
        {
            if (arguments[index].StartsWith(name + "=", StringComparison.Ordinal))
            {
                // For '--chart-benchmark-count=8', the slice after the name and '=' yields '8'.
                return arguments[index][(name.Length + 1)..];
            }

            if (StringComparer.Ordinal.Equals(arguments[index], name) && index + 1 < arguments.Length)
            {
                return arguments[index + 1];
            }
        }

        return null;
    }

    private static int ParseInt(string value, string description)
    {
        if (!int.TryParse(value, out var parsed))
        {
            throw new ArgumentException($"Invalid {description}: '{value}'.");
        }

        return parsed;
    }

    private static double ParsePositiveDouble(string name, double defaultValue)
    {
        var value = Environment.GetEnvironmentVariable(name);
        if (string.IsNullOrWhiteSpace(value))
        {
            return defaultValue;
        }

        // Parses with the invariant culture, so '0.5' works under any locale; zero, negatives, NaN
        // and infinities are rejected.
        if (!double.TryParse(value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            || !double.IsFinite(parsed) || parsed <= 0)
        {
            throw new ArgumentException($"{name} must be a positive number.");
        }

        return parsed;
    }
}
