using System;
using System.Reflection;
using TEMImage.Features.Updater.Infrastructure;
using TEMImage.Shared.Services.Interfaces;
using Velopack;

namespace TEMImage.Shared.Services.ApplicationVersion;

/// <summary>
/// The program's version, read from the informational version of its assembly, and the newest
/// version a support period covers.
/// </summary>
public sealed class ApplicationVersionProvider : IApplicationVersionProvider
{
    public SemanticVersion CurrentVersion { get; } = ReadVersion();

    public SemanticVersion GetMaxSupportedVersion(DateTime supportExpiry) =>
        LicenseSupportVersion.CalculateMaximumSupportedVersion(supportExpiry, CurrentVersion);

    private static SemanticVersion ReadVersion()
    {
        var assembly = typeof(ApplicationVersionProvider).Assembly;
        string? informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // Build metadata after '+' (e.g. a commit id) is not part of the version.
        string text = informational?.Split('+')[0] ?? assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        return SemanticVersion.TryParse(text, out var version) ? version : new SemanticVersion(1, 0, 0);
    }
}
