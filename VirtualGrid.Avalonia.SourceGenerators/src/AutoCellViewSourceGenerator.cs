using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;

namespace VirtualGrid.Avalonia.SourceGenerators;

[Generator]
public sealed class AutoCellViewSourceGenerator : ISourceGenerator
{
    private static readonly SymbolDisplayFormat FullyQualifiedFormat = SymbolDisplayFormat.FullyQualifiedFormat;

    public void Initialize(GeneratorInitializationContext context)
    {
    }

    public void Execute(GeneratorExecutionContext context)
    {
        EmitAutoCellViewRegistrationsForViews(context);
    }

    private static bool InheritsFrom(ITypeSymbol? typeSymbol, ITypeSymbol baseTypeSymbol)
    {
        for (var current = typeSymbol; current != null; current = current.BaseType)
        {
            if (SymbolEqualityComparer.Default.Equals(current, baseTypeSymbol))
            {
                return true;
            }
        }

        return false;
    }

    private static void EmitAutoCellViewRegistrationsForViews(GeneratorExecutionContext context)
    {
        var hostNamespace = context.Compilation.AssemblyName;
        if (string.IsNullOrWhiteSpace(hostNamespace))
        {
            return;
        }

        var controlSymbol = context.Compilation.GetTypeByMetadataName("Avalonia.Controls.Control");
        if (controlSymbol is null)
        {
            return;
        }

        var cellViewTypes = GetAllTypes(context.Compilation.Assembly.GlobalNamespace)
            .Where(t => t.Name.EndsWith("CellView", StringComparison.Ordinal))
            .Where(t => InheritsFrom(t, controlSymbol))
            .ToList();

        if (cellViewTypes.Count == 0)
        {
            return;
        }

        var sourceTypes = GetAllTypes(context.Compilation.Assembly.GlobalNamespace).ToList();
        var sourceRows = sourceTypes
            .Where(t => t.Name.EndsWith("ViewModel", StringComparison.Ordinal))
            .Select(GetRowIdentity)
            .Concat(sourceTypes.SelectMany(GetGeneratedRowIdentities))
            .ToList();

        foreach (var reference in context.Compilation.References)
        {
            if (context.Compilation.GetAssemblyOrModuleSymbol(reference) is not IAssemblySymbol referencedAssembly)
            {
                continue;
            }

            foreach (var rowType in GetAllTypes(referencedAssembly.GlobalNamespace))
            {
                if (!rowType.Name.EndsWith("ViewModel", StringComparison.Ordinal))
                {
                    continue;
                }

                var modelNamespace = rowType.ContainingNamespace.ToDisplayString();
                if (modelNamespace.AsSpan().Contains(".ViewModels".AsSpan(), StringComparison.Ordinal)
                    || modelNamespace.AsSpan().Contains(".Models".AsSpan(), StringComparison.Ordinal))
                {
                    sourceRows.Add(GetRowIdentity(rowType));
                }
            }
        }

        if (sourceRows.Count == 0)
        {
            return;
        }

        var rowsByRootNamespace = sourceRows
            .GroupBy(t => t.RowType, StringComparer.Ordinal)
            .Select(g => g.First())
            .GroupBy(t => t.RootNamespace, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);

        var registrations = new List<(string RowType, string PropertySuffix, INamedTypeSymbol CellViewType)>();
        var seenRegistrations = new HashSet<string>(StringComparer.Ordinal);
        foreach (var cellViewType in cellViewTypes)
        {
            var viewNamespace = ReplaceViewsNamespaceSegments(cellViewType.ContainingNamespace.ToDisplayString());

            if (!rowsByRootNamespace.TryGetValue(viewNamespace, out var rowsInNamespace) &&
                !rowsByRootNamespace.TryGetValue(viewNamespace.Replace(".ViewModels", ".Models"), out rowsInNamespace))
            {
                continue;
            }

            foreach (var row in rowsInNamespace)
            {
                var rowName = row.RowName.EndsWith("ViewModel", StringComparison.Ordinal) ? row.RowName.Substring(0, row.RowName.Length - "ViewModel".Length) : row.RowName;
                if (!cellViewType.Name.StartsWith(rowName, StringComparison.Ordinal))
                {
                    continue;
                }

                var suffixLength = "CellView".Length;
                if (cellViewType.Name.Length <= rowName.Length + suffixLength)
                {
                    continue;
                }

                var propertySuffix = cellViewType.Name.Substring(rowName.Length, cellViewType.Name.Length - rowName.Length - suffixLength);
                if (string.IsNullOrWhiteSpace(propertySuffix))
                {
                    continue;
                }

                var registrationKey = row.RowType + "::" + propertySuffix;
                if (!seenRegistrations.Add(registrationKey))
                {
                    continue;
                }

                registrations.Add((row.RowType, propertySuffix, cellViewType));
            }
        }

        if (registrations.Count == 0)
        {
            return;
        }

        var sb = new StringBuilder();
        sb.AppendLine("// <auto-generated/>");
        sb.AppendLine("using System;");
        sb.AppendLine("using System.Runtime.CompilerServices;");
        sb.Append("namespace ").Append(hostNamespace).AppendLine(";");
        sb.AppendLine();
        sb.AppendLine("internal static class AutoCellViewGeneratedRegistrations");
        sb.AppendLine("{");
        sb.AppendLine("    [ModuleInitializer]");
        sb.AppendLine("    internal static void Register()");
        sb.AppendLine("    {");
        foreach (var registration in registrations)
        {
            sb.Append("        global::VirtualGrid.Avalonia.TreeDataGridSupport.Cells.AutoCellViewRegistry.Register(typeof(")
                .Append(registration.RowType)
                .Append("), \"")
                .Append(registration.PropertySuffix)
                .Append("\", static () => new ")
                .Append(registration.CellViewType.ToDisplayString(FullyQualifiedFormat))
                .AppendLine("());");
        }
        sb.AppendLine("    }");
        sb.AppendLine("}");

        context.AddSource($"{hostNamespace}.AutoCellViewRegistrations.g.cs", SourceText.From(sb.ToString(), Encoding.UTF8));
    }

    private static (string RootNamespace, string RowName, string RowType) GetRowIdentity(INamedTypeSymbol type)
    {
        return (type.ContainingNamespace.ToDisplayString(), type.Name, type.ToDisplayString(FullyQualifiedFormat));
    }

    private static IEnumerable<(string RootNamespace, string RowName, string RowType)> GetGeneratedRowIdentities(INamedTypeSymbol host)
    {
        var attributes = host.GetAttributes();
        var metadataAttribute = attributes.FirstOrDefault(a => a.AttributeClass?.ToDisplayString() == "VirtualGrid.Common.VirtualGridColumnsAttribute");
        metadataAttribute ??= attributes.FirstOrDefault(a => a.AttributeClass?.ToDisplayString() == "VirtualGrid.Common.VirtualGridMetadataAttribute");

        var attribute = metadataAttribute;
        if (attribute is null || !attribute.NamedArguments.Any(a => a.Key == "GenerateViewModel" && a.Value.Value is bool enabled && enabled))
        {
            yield break;
        }

        var metadataType = host;
        if (attribute.AttributeClass?.Name == "VirtualGridMetadataAttribute")
        {
            if (attribute.ConstructorArguments.Length == 0 || attribute.ConstructorArguments[0].Value is not INamedTypeSymbol configuredType)
            {
                yield break;
            }

            metadataType = configuredType;
        }

        var modelNamespace = host.ContainingNamespace.ToDisplayString();
        var rowName = metadataType.Name + "ViewModel";
        yield return (modelNamespace, rowName, "global::" + modelNamespace + "." + rowName);
    }

    private static IEnumerable<INamedTypeSymbol> GetAllTypes(INamespaceSymbol namespaceSymbol)
    {
        foreach (var member in namespaceSymbol.GetMembers())
        {
            if (member is INamespaceSymbol childNamespace)
            {
                foreach (var type in GetAllTypes(childNamespace))
                {
                    yield return type;
                }
            }
            else if (member is INamedTypeSymbol namedType)
            {
                yield return namedType;

                foreach (var nestedType in GetNestedTypes(namedType))
                {
                    yield return nestedType;
                }
            }
        }
    }

    private static IEnumerable<INamedTypeSymbol> GetNestedTypes(INamedTypeSymbol typeSymbol)
    {
        foreach (var member in typeSymbol.GetTypeMembers())
        {
            yield return member;

            foreach (var nestedType in GetNestedTypes(member))
            {
                yield return nestedType;
            }
        }
    }

    private static string ReplaceViewsNamespaceSegments(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        var replaced = value.Replace(".Views.", ".ViewModels.").Replace(".Views", ".ViewModels");
        if (replaced.EndsWith(".Cells", StringComparison.Ordinal))
        {
            replaced = replaced.Substring(0, replaced.Length - ".Cells".Length);
        }

        return replaced;
    }
}
