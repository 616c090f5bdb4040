namespace MITEVEX.Utilities.Attributes;

/// <summary>
/// Marks a constructor parameter that the view model also exposes as a property. A marker only:
/// the value is handed to the base constructor and nothing in this build reads the attribute.
/// </summary>
[AttributeUsage(AttributeTargets.Parameter)]
public sealed class AutoPropertiesParameterAttribute : Attribute;

/// <summary>
/// Marks a property the automatic property handling skips. A marker only: nothing in this build
/// reads the attribute.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public sealed class AutoPropertiesIgnoreAttribute : Attribute;
