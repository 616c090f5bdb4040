using System;

namespace VirtualGrid.Common;

/// <summary>
/// Indicates that add elements to the class should be expanded into VirtualizedColumsn
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public sealed class VirtualGridColumnsAttribute : Attribute
{
    /// <summary>
    /// Defaults to false unless set where the attribute is applied.
    /// </summary>
    public bool GenerateViewModel { get; set; }
}
