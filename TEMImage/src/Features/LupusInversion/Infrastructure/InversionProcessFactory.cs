/*
 * Builds a configured but not yet started process for the LupusInversion executable. The command
 * line is the quoted engine key, the input file, the settings file, "-o" with the output file, and
 * then the extra arguments from settings. A non-empty configured path from settings wins.
 * Otherwise the bundled executable under the application folder for the current OS is used. If
 * neither is usable, LupusEngineNotFoundException is thrown. Settings are read again through
 * settings.Value on each access, so changes apply to the next process created.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using TEMImage.Features.LupusInversion.Domain.Exceptions;
using TEMImage.Features.LupusInversion.Domain.Interface;
using TEMImage.Shared.ApplicationSettings.Interfaces;

namespace TEMImage.Features.LupusInversion.Infrastructure;

public class InversionProcessFactory(ISettingReader<ILupusExecutableSettings> settings,
    ILogger<InversionProcessFactory> logger) : IInversionProcessFactory
{
    /// <summary>
    /// Passed quoted as the first argument of every command line built here.
    /// </summary>
    private const string key = "YOUR_LUPUS_ENGINE_KEY";

    public IInversionProcess CreateInversionProcess(string inputFilePath, string outputFilePath, string settingPath)
    {
        var showEngineConsole = settings.Value.ShowInversionEngineConsole;
        var startInfo = new ProcessStartInfo
        {
            UseShellExecute = OperatingSystem.IsWindows() && !settings.Value.RunLupusInNewProcess,
            RedirectStandardOutput = false,
            RedirectStandardError = false,
            RedirectStandardInput = false,
            CreateNoWindow = !showEngineConsole,
            WindowStyle = showEngineConsole ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden,
        };

        // Appended after the output path, separated by one space.
        var additionalArguments = " " + settings.Value.LupusArguments;

        if (!string.IsNullOrEmpty(ConfiguredExecutablePath))
        {
            // An explicit path must point at a real file; otherwise fail clearly instead of
            // letting the OS report a confusing "file not found".
            if (Path.GetFileName(ConfiguredExecutablePath) != ConfiguredExecutablePath
                && !File.Exists(ConfiguredExecutablePath))
            {
                throw new LupusEngineNotFoundException(
                    "The LupusInversion executable set in Settings does not exist: "
                    + ConfiguredExecutablePath, ConfiguredExecutablePath, null);
            }

            logger.LogDebug("Using user-specified Lupus executable {ExecutablePath}", ConfiguredExecutablePath);
            startInfo.FileName = ConfiguredExecutablePath;
            // Argument order: key, input, settings, "-o" output, then the extra arguments; every
            // path is quoted so spaces survive.
            startInfo.Arguments =
                $"\"{key}\" \"{inputFilePath}\" \"{settingPath}\" -o \"{outputFilePath}\"{additionalArguments}";
            return new InversionProcess { StartInfo = startInfo };
        }

        // No configured path reaches this point, so this is always the bundled path, or empty on
        // an unknown OS.
        var lupusExecutablePath = LupusExecutablePath;
        // An empty path fails File.Exists and falls through to the exception.
        if (File.Exists(lupusExecutablePath))
        {
            logger.LogDebug("Using bundled Lupus executable {ExecutablePath}", lupusExecutablePath);
            startInfo.FileName = lupusExecutablePath;
            startInfo.Arguments =
                $"\"{key}\" \"{inputFilePath}\"  \"{settingPath}\" -o \"{outputFilePath}\"{additionalArguments}";
            return new InversionProcess { StartInfo = startInfo };
        }

        // Neither a valid setting nor the bundled executable is available — nothing to run.
        logger.LogDebug("Bundled Lupus executable not found at {ExecutablePath}", lupusExecutablePath);
        throw new LupusEngineNotFoundException("LupusInversion executable was not found.", lupusExecutablePath, null);
    }


    /// <summary>
    /// For example, on Windows this is "&lt;base&gt;/LupusInversion/LupusInversion.exe", and on
    /// Linux and macOS the file name has no extension.
    /// </summary>
    public string LupusExecutablePath
    {
        get
        {
            // A user-specified executable takes precedence over the bundled binary.
            if (!string.IsNullOrEmpty(ConfiguredExecutablePath))
            {
                return ConfiguredExecutablePath;
            }

            var filename = GetPlatform() switch
            {
                Platform.Linux => "LupusInversion",
                Platform.MacOS => "LupusInversion",
                Platform.Windows => "LupusInversion.exe",
                _ => ""
            };
            if (string.IsNullOrEmpty(filename))
            {
                return string.Empty;
            }

            return Path.Combine(AppContext.BaseDirectory, "LupusInversion", filename);
        }
    }

    /// <summary>
    /// The LupusInversion executable path set in Settings, or null when none was configured.
    /// </summary>
    private string? ConfiguredExecutablePath
    {
        get
        {
            // Trims, strips surrounding quotes, then trims again, so ` "/opt/lupus/LupusInversion"
            // ` becomes "/opt/lupus/LupusInversion"; an unset setting gives null.
            var path = settings.Value.LupusInversionPath?.Trim().Trim('"').Trim();
            return string.IsNullOrEmpty(path) ? null : path;
        }
    }

    public string LupusExecutableArguments => ConfiguredExecutablePath ?? ""; 

    public string LupusExecutableWorkingDirectory => "";

    private Platform GetPlatform()
    {
        if (OperatingSystem.IsWindows())
        {
            return Platform.Windows;
        }

        // Mac Catalyst is treated as macOS and uses the same file name.
        if (OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst())
        {
            return Platform.MacOS;
        }

        if (OperatingSystem.IsLinux())
        {
            return Platform.Linux;
        }

        return Platform.Other;
    }

    private enum Platform { Windows, MacOS, Linux, Other }
}
