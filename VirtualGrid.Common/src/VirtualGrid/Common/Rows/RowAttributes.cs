namespace VirtualGrid.Common.Rows;

/// <summary>
/// Names the row view model property that holds the row key.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class RowKeyPropertyAttribute(string propertyName) : Attribute
{
    public string PropertyName { get; } = propertyName;
}

/// <summary>
/// Names the property whose values make one child row each; toArray takes a snapshot of them.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class RowChildrenPropertyAttribute(string propertyName, bool toArray = false) : Attribute
{
    public string PropertyName { get; } = propertyName;
    public bool ToArray { get; } = toArray;
}

/// <summary>
/// Names the model type a row view model projects.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class ProjectionRootAttribute(Type modelType) : Attribute
{
    public Type ModelType { get; } = modelType;
}
