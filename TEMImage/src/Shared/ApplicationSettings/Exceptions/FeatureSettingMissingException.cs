namespace TEMImage.Shared.ApplicationSettings.Exceptions;

/// <summary>
/// Exception thrown when a required feature setting is missing.
/// </summary>
public class FeatureSettingMissingException : Exception
{
    /// <summary>
    /// The name of the feature where the setting is missing.
    /// </summary>
    public string FeatureName { get; }

    /// <summary>
    /// The name of the missing setting.
    /// </summary>
    public string SettingName { get; }

    /// <summary>
    /// The expected type of the missing setting.
    /// </summary>
    public Type? ExpectedType { get; }

    /// <summary>
    /// Parameterless constructor.
    /// </summary>
    public FeatureSettingMissingException() 
        : base("A required feature setting is missing.")
    {
        // FeatureName and SettingName are never null. Constructors that are not given them use an
        // empty string.
        FeatureName = string.Empty;
        SettingName = string.Empty;
    }

    /// <summary>
    /// Constructor with message.
    /// </summary>
    public FeatureSettingMissingException(string message) 
        : base(message)
    {
        FeatureName = string.Empty;
        SettingName = string.Empty;
    }

    /// <summary>
    /// Constructor with feature name and setting name.
    /// </summary>
    public FeatureSettingMissingException(string featureName, string settingName)
        : base($"Required setting '{settingName}' is missing for feature '{featureName}'.")
    {
        // ExpectedType stays null unless the constructor taking a Type is used.
        FeatureName = featureName;
        SettingName = settingName;
    }

    /// <summary>
    /// Constructor with feature name, setting name, and expected type.
    /// </summary>
    public FeatureSettingMissingException(string featureName, string settingName, Type expectedType)
        : base($"Required setting '{settingName}' of type '{expectedType.Name}' is missing for feature '{featureName}'.")
    {
        // The message reads expectedType.Name, so passing a null type throws
        // NullReferenceException before this exception exists.
        FeatureName = featureName;
        SettingName = settingName;
        ExpectedType = expectedType;
    }

    /// <summary>
    /// Constructor with message and inner exception.
    /// </summary>
    public FeatureSettingMissingException(string message, Exception innerException)
        : base(message, innerException)
    {
        FeatureName = string.Empty;
        SettingName = string.Empty;
    }

    /// <summary>
    /// Constructor with feature name, setting name, and inner exception.
    /// </summary>
    public FeatureSettingMissingException(string featureName, string settingName, Exception innerException)
        : base($"Required setting '{settingName}' is missing for feature '{featureName}'.", innerException)
    {
        // Keeps the names for callers while chaining the original failure as the inner exception.
        FeatureName = featureName;
        SettingName = settingName;
    }
}
