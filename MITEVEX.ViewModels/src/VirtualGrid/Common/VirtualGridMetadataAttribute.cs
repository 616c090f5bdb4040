using System;

namespace VirtualGrid.Common;

/// <summary>
/// Specifies custom <see cref="VirtualizedGridMetadata{TModel}"/> for the specified <see cref="TModel"/>
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public sealed class VirtualGridMetadataAttribute : Attribute
{
    public VirtualGridMetadataAttribute(Type modelType)
    {
        // Passing null compiles, but reading the attribute through reflection then throws
        // ArgumentNullException.
        this.ModelType = modelType ?? throw new ArgumentNullException(nameof(modelType));
    }

    public Type ModelType { get; }

    public bool GenerateViewModel { get; set; }
}
