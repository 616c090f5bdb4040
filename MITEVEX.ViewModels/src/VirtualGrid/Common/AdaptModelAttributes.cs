namespace VirtualGrid.Common.Rows;

/// <summary>
/// Names the model a row view model adapts: its grid columns become the row's properties.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class AdaptModelAttribute(Type modelType) : Attribute
{
    public Type ModelType { get; } = modelType;
}

/// <summary>
/// Names the core model the adapted model carries, and the member that holds it.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class CoreModelAttribute(Type modelType, string memberName) : Attribute
{
    public Type ModelType { get; } = modelType;
    public string MemberName { get; } = memberName;
}
