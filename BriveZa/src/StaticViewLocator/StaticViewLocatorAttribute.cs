/*
 * Declares two class attributes that carry settings as plain data: one pairs a view-model type
 * with a view type and may be stacked on one class, the other may appear once and holds option
 * flags and type lists.
 */
using System;

namespace StaticViewLocator;

[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = true)]
public sealed class StaticViewMappingAttribute : Attribute
{
    public StaticViewMappingAttribute(Type viewModelType, Type viewType)
    {
        ViewModelType = viewModelType;
        ViewType = viewType;
    }

    public Type ViewModelType { get; }

    public Type ViewType { get; }
}

[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
public sealed class StaticViewLocatorAttribute : Attribute
{
    public bool GenerateViewFactoryMethods { get; set; }

    public bool GenerateIViewLocator { get; set; }

    public bool GenerateIDataTemplate { get; set; }

    /// <summary>
    /// Defaults to true, while the three flags above default to false.
    /// </summary>
    public bool GenerateRuntimeTypeFallbackMethods { get; set; } = true;

    public ViewResolutionMode GeneratedAdapterResolutionMode { get; set; } =
        ViewResolutionMode.ExactThenBaseTypesThenInterfaces;

    /// <summary>
    /// Both arrays default to empty rather than null.
    /// </summary>
    public Type[] ViewModelMappingContracts { get; set; } = Array.Empty<Type>();

    public Type[] DataTemplateMatchTypes { get; set; } = Array.Empty<Type>();
}
