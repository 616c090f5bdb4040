using System;

namespace VirtualGrid.Common;

/// <summary>
/// Marks a row view model, and each of its partial properties, whose values are taken from the
/// grid column of the same name every time a row presentation is applied.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
public sealed class ProjectableAttribute : Attribute;
