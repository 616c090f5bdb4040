using System;
using Velopack;

namespace TEMImage.Shared.Services.Interfaces;

/// <summary>The running program's version and the newest version a support period covers.</summary>
public interface IApplicationVersionProvider
{
    SemanticVersion CurrentVersion { get; }
    SemanticVersion GetMaxSupportedVersion(DateTime supportExpiry);
}
