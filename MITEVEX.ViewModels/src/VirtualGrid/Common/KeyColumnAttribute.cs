/*
 * A marker attribute with no members, allowed once on each method, property or field.
 */
using System;

namespace VirtualGrid.Common;

[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
public sealed class KeyColumnAttribute : Attribute
{
}
