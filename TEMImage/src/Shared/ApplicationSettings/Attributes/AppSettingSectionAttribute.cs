/*
 * Attribute marking a class or property as a settings section, with a required id and optional
 * display-name text or localization key.
 */
using System;

namespace TEMImage.Shared.ApplicationSettings.Attributes;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
public sealed class AppSettingSectionAttribute(string id) : Attribute
{
    public string Id { get; } = id;
    public string DisplayName { get; init; } = string.Empty;
    public string DisplayNameKey { get; init; } = string.Empty;
}
