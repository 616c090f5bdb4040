using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;

namespace VirtualGrid.SourceGenerators;

public sealed partial class VirtualGridSourceGenerator : ISourceGenerator
{
    private static bool TryGetWrapperDescriptor(
        Dictionary<string, WrapperDescriptor> generatedWrappers,
        string valueTypeName,
        string? settingsTypeName,
        out WrapperDescriptor descriptor)
    {
        if (settingsTypeName is not null &&
            generatedWrappers.TryGetValue(GetWrapperKey(valueTypeName, settingsTypeName), out descriptor))
        {
            return true;
        }

        var normalizedValueTypeName = NormalizeWrapperValueTypeName(valueTypeName);
        descriptor = generatedWrappers.Values.FirstOrDefault(d =>
            string.Equals(NormalizeWrapperValueTypeName(d.ValueType), normalizedValueTypeName, StringComparison.Ordinal));
        return descriptor is not null;
    }

    private static void AddCellMetadataFromClass(
        GeneratorExecutionContext context,
        INamedTypeSymbol classSymbol,
        INamedTypeSymbol? cellMetadataAttributeSymbol,
        Dictionary<string, AttributeData> target,
        Dictionary<string, WrapperDescriptor> generatedWrappers,
        INamedTypeSymbol? defaultSettingsType)
    {
        if (cellMetadataAttributeSymbol is null)
        {
            return;
        }

        foreach (var attribute in classSymbol.GetAttributes())
        {
            if (!SymbolEqualityComparer.Default.Equals(attribute.AttributeClass, cellMetadataAttributeSymbol))
            {
                continue;
            }

            if (attribute.ConstructorArguments.Length == 0 ||
                attribute.ConstructorArguments[0].Value is not INamedTypeSymbol valueType)
            {
                continue;
            }

            var key = valueType.ToDisplayString(FullyQualifiedFormat);
            target[key] = attribute;

            var generateWrapper = GetNamedArgument(attribute, "GenerateWrapper", false);
            if (generateWrapper)
            {
                GenerateWrapperFromMetadata(context, valueType, attribute, generatedWrappers, defaultSettingsType);
            }
        }
    }

    private static AttributeData? GetCellAttribute(
        INamedTypeSymbol typeSymbol,
        INamedTypeSymbol? cellAttributeSymbol,
        Dictionary<string, AttributeData>? cellMetadataOverrides)
    {
        AttributeData? attribute = null;

        if (cellAttributeSymbol is not null)
        {
            attribute = GetAttribute(typeSymbol, cellAttributeSymbol);
        }

        if (attribute is null && cellMetadataOverrides is not null)
        {
            var key = typeSymbol.ToDisplayString(FullyQualifiedFormat);
            cellMetadataOverrides.TryGetValue(key, out attribute);
        }

        if (attribute is null)
        {
            var nullableUnderlying = GetNullableUnderlyingType(typeSymbol);
            if (nullableUnderlying is not null)
            {
                if (cellAttributeSymbol is not null)
                {
                    attribute = GetAttribute(nullableUnderlying, cellAttributeSymbol);
                }

                if (attribute is null && cellMetadataOverrides is not null)
                {
                    var key = nullableUnderlying.ToDisplayString(FullyQualifiedFormat);
                    cellMetadataOverrides.TryGetValue(key, out attribute);
                }
            }
        }

        return attribute;
    }

    private static INamedTypeSymbol? GetNullableUnderlyingType(ITypeSymbol typeSymbol)
    {
        if (typeSymbol is not INamedTypeSymbol named ||
            named.ConstructedFrom?.SpecialType != SpecialType.System_Nullable_T)
        {
            return null;
        }

        return named.TypeArguments[0] as INamedTypeSymbol;
    }

    private static void CollectCellMetadata(
        GeneratorExecutionContext context,
        INamedTypeSymbol? cellMetadataAttributeSymbol,
        Dictionary<string, AttributeData> target,
        Dictionary<string, WrapperDescriptor> generatedWrappers,
        INamedTypeSymbol? defaultSettingsType)
    {
        if (cellMetadataAttributeSymbol is null)
        {
            return;
        }

        foreach (var tree in context.Compilation.SyntaxTrees)
        {
            var model = context.Compilation.GetSemanticModel(tree);
            foreach (var classDeclaration in tree.GetRoot(context.CancellationToken).DescendantNodes().OfType<ClassDeclarationSyntax>())
            {
                if (classDeclaration.AttributeLists.Count == 0)
                {
                    continue;
                }

                if (model.GetDeclaredSymbol(classDeclaration, context.CancellationToken) is not INamedTypeSymbol classSymbol)
                {
                    continue;
                }

                AddCellMetadataFromClass(
                    context,
                    classSymbol,
                    cellMetadataAttributeSymbol,
                    target,
                    generatedWrappers,
                    defaultSettingsType);
            }
        }
    }

    private static void GenerateWrapperFromMetadata(
        GeneratorExecutionContext context,
        INamedTypeSymbol targetType,
        AttributeData metadataAttr,
        Dictionary<string, WrapperDescriptor> generatedWrappers,
        INamedTypeSymbol? defaultSettingsType)
    {
        var settingsType = GetNamedArgument<INamedTypeSymbol?>(metadataAttr, "Settings", null) ?? defaultSettingsType;
        if (settingsType is null)
        {
            return;
        }

        var valueTypeName = targetType.ToDisplayString(FullyQualifiedFormat);
        var settingsTypeName = settingsType.ToDisplayString(FullyQualifiedFormat);
        var key = GetWrapperKey(valueTypeName, settingsTypeName);

        if (generatedWrappers.ContainsKey(key))
        {
            return;
        }

        var usedWrapperClassNames = new HashSet<string>(generatedWrappers.Values.Select(v => v.WrapperClassName));
        var wrapperClassName = CreateWrapperClassName(targetType, settingsType, usedWrapperClassNames);
        var wrapperNamespace = GetGeneratedCellWrapperNamespace();
        var wrapperTypeName = "global::" + wrapperNamespace + "." + wrapperClassName;

        var wrapperSource = new StringBuilder();
        wrapperSource.AppendLine("// <auto-generated/>");
        wrapperSource.AppendLine("#nullable enable");
        wrapperSource.AppendLine();
        wrapperSource.Append("namespace ").Append(wrapperNamespace).AppendLine(";");
        wrapperSource.AppendLine();
        wrapperSource.Append("public sealed class ").Append(wrapperClassName);
        wrapperSource.Append(" : global::VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModel<");
        wrapperSource.Append(valueTypeName).AppendLine(">");
        wrapperSource.AppendLine("{");
        wrapperSource.AppendLine("    public override bool SupportsRecycling => true;");
        wrapperSource.AppendLine("    protected override bool UsesValuePropertyNotifications => true;");
        wrapperSource.Append("    private ").Append(wrapperClassName).Append("(");
        wrapperSource.Append(valueTypeName).AppendLine(" value,");
        wrapperSource.AppendLine("        global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings,");
        wrapperSource.AppendLine("        global::VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment sentiment)");
        wrapperSource.AppendLine("        : base(value, settings, sentiment)");
        wrapperSource.AppendLine("    {");
        wrapperSource.AppendLine("    }");
        wrapperSource.AppendLine();
        wrapperSource.AppendLine("    public static global::VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModelBase Create(");
        wrapperSource.AppendLine("        object? value,");
        wrapperSource.AppendLine("        global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel settings,");
        wrapperSource.AppendLine("        global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.ColumnHeaderViewModel columnHeader,");
        wrapperSource.AppendLine("        global::VirtualGrid.Common.IRowViewModel row)");
        wrapperSource.AppendLine("    {");
        wrapperSource.AppendLine("        var sentiment = columnHeader.CalculateSentiment(row);");
        wrapperSource.Append("        return new ").Append(wrapperClassName).Append("((").Append(valueTypeName).AppendLine(")value!, settings, sentiment);");
        wrapperSource.AppendLine("    }");
        wrapperSource.AppendLine("}");

        var wrapperHintName = wrapperClassName + ".CellWrapper.g.cs";
        context.AddSource(wrapperHintName, SourceText.From(wrapperSource.ToString(), Encoding.UTF8));

        var descriptor = new WrapperDescriptor(wrapperClassName, valueTypeName, settingsTypeName, wrapperTypeName, wrapperTypeName + ".Create");
        generatedWrappers[key] = descriptor;
    }

    private static ITypeSymbol? GetNonNullableType(ITypeSymbol? typeSymbol)
    {
        if (typeSymbol is null)
        {
            return null;
        }

        if (GetNullableUnderlyingType(typeSymbol) is { } underlying)
        {
            return underlying;
        }

        return typeSymbol;
    }

    private static string GetGeneratedCellWrapperNamespace()
    {
        return GeneratedCellWrapperNamespace;
    }

    private static bool SupportsDefaultComparison(ITypeSymbol typeSymbol)
    {
        var underlying = GetNullableUnderlyingType(typeSymbol);
        return ImplementsComparable(underlying ?? typeSymbol);
    }

    private static bool IsEnumType(ITypeSymbol typeSymbol)
    {
        var underlying = GetNullableUnderlyingType(typeSymbol);
        var target = underlying ?? typeSymbol;
        return target.TypeKind == TypeKind.Enum;
    }

    private static bool IsNonNullableEnum(ITypeSymbol typeSymbol)
    {
        return typeSymbol.TypeKind == TypeKind.Enum;
    }

    private static bool IsNonNullableBoolean(ITypeSymbol typeSymbol)
    {
        return typeSymbol.SpecialType == SpecialType.System_Boolean;
    }

    private static bool ShouldEnableDefaultAggregation(ITypeSymbol typeSymbol)
    {
        var underlying = GetNullableUnderlyingType(typeSymbol);
        var target = underlying ?? typeSymbol;

        if (target.SpecialType == SpecialType.System_String)
        {
            return true;
        }

        if (target.SpecialType == SpecialType.System_Boolean)
        {
            return true;
        }

        return IsEnumType(typeSymbol);
    }

    private static void ReportNonNullableEnumWarning(GeneratorExecutionContext context, ISymbol symbol)
    {
        var location = symbol.Locations.FirstOrDefault();
        if (location is null)
        {
            return;
        }

        context.ReportDiagnostic(Diagnostic.Create(Diagnostics.EnumShouldBeNullable, location));
    }

    private static void ReportNonNullableBooleanWarning(GeneratorExecutionContext context, ISymbol symbol)
    {
        var location = symbol.Locations.FirstOrDefault();
        if (location is null)
        {
            return;
        }

        context.ReportDiagnostic(Diagnostic.Create(Diagnostics.BooleanShouldBeNullable, location));
    }

    private static string SanitizeIdentifierWithUnderscores(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "_";
        }

        var builder = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            builder.Append(char.IsLetterOrDigit(ch) ? ch : '_');
        }

        if (builder.Length == 0 || char.IsDigit(builder[0]))
        {
            builder.Insert(0, '_');
        }

        return builder.ToString();
    }

    private static string GetUniqueMethodName(string baseName, HashSet<string> usedNames)
    {
        var candidate = baseName;
        var suffix = 1;
        while (!usedNames.Add(candidate))
        {
            candidate = baseName + "_" + suffix;
            suffix++;
        }

        return candidate;
    }

    private static bool ImplementsComparable(ITypeSymbol typeSymbol)
    {
        if (typeSymbol is ITypeParameterSymbol typeParameter)
        {
            foreach (var constraint in typeParameter.ConstraintTypes)
            {
                if (ImplementsComparable(constraint))
                {
                    return true;
                }
            }

            return false;
        }

        foreach (var @interface in typeSymbol.AllInterfaces)
        {
            if (@interface is not { } namedInterface)
            {
                continue;
            }

            if (IsIComparable(namedInterface))
            {
                return true;
            }

            if (!IsIComparableOfT(namedInterface.OriginalDefinition))
            {
                continue;
            }

            if (namedInterface.TypeArguments.Length != 1)
            {
                continue;
            }

            if (SymbolEqualityComparer.Default.Equals(namedInterface.TypeArguments[0], typeSymbol))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsIComparable(INamedTypeSymbol? symbol)
    {
        return symbol is not null &&
               symbol.Name == "IComparable" &&
               symbol.Arity == 0 &&
               symbol.ContainingNamespace?.Name == "System" &&
               symbol.ContainingNamespace.ContainingNamespace?.IsGlobalNamespace == true;
    }

    private static bool IsIComparableOfT(INamedTypeSymbol? symbol)
    {
        return symbol is not null &&
               symbol.Name == "IComparable" &&
               symbol.Arity == 1 &&
               symbol.ContainingNamespace?.Name == "System" &&
               symbol.ContainingNamespace.ContainingNamespace?.IsGlobalNamespace == true;
    }

    private static void ApplyCellAggregation(AttributeData cellAttr, ITypeSymbol fallbackType, ref bool aggregate, ref string? aggregationExpression)
    {
        var aggregatorType = GetNamedArgument<INamedTypeSymbol?>(cellAttr, "AggregatorType", null);
        var methodName = GetNamedArgument<string?>(cellAttr, "AggregatorMethodName", null);

        var resolvedAggregatorType = aggregatorType ?? fallbackType;
        if (resolvedAggregatorType is not null && !string.IsNullOrWhiteSpace(methodName))
        {
            aggregationExpression = $"{resolvedAggregatorType.ToDisplayString(FullyQualifiedFormat)}.{methodName}";
            aggregate = true;
        }
    }

    private static string? TryGetCellGroupKeySelectorExpression(AttributeData? attr, ITypeSymbol valueType, string valueAccessorExpression)
    {
        if (attr is null)
        {
            return null;
        }

        var selectorType = GetNamedArgument<INamedTypeSymbol?>(attr, "GroupKeySelectorType", null);
        var methodName = GetNamedArgument<string?>(attr, "GroupKeySelectorMethodName", null);

        var resolvedType = selectorType ?? valueType;
        if (resolvedType is null || string.IsNullOrWhiteSpace(methodName))
        {
            return null;
        }

        return $"static model => {resolvedType.ToDisplayString(FullyQualifiedFormat)}.{methodName}({valueAccessorExpression})";
    }

    private static SentimentCalculatorDescriptor? TryGetSentimentCalculator(AttributeData? attr, ITypeSymbol modelType, ITypeSymbol valueType)
    {
        if (attr is null)
        {
            return null;
        }

        var calculatorType = GetNamedArgument<INamedTypeSymbol?>(attr, "SentimentCalculatorType", null);
        var methodName = GetNamedArgument<string?>(attr, "SentimentCalculatorMethodName", null);

        var resolvedType = calculatorType ?? modelType;
        return BuildSentimentCalculatorDescriptor(modelType, valueType, resolvedType, methodName);
    }

    private static SentimentCalculatorDescriptor? BuildSentimentCalculatorDescriptor(
        ITypeSymbol modelType,
        ITypeSymbol valueType,
        ITypeSymbol? calculatorType,
        string? calculatorMethod)
    {
        if (calculatorType is null || string.IsNullOrWhiteSpace(calculatorMethod))
        {
            return null;
        }

        var members = calculatorType.GetMembers(calculatorMethod);
        var staticMethods = members.OfType<IMethodSymbol>().Where(m => m.IsStatic);

        SentimentCalculatorDescriptor? projectionAndValue = null;
        SentimentCalculatorDescriptor? rowAndValue = null;
        SentimentCalculatorDescriptor? valueOnly = null;
        SentimentCalculatorDescriptor? displayColumnProjectionAndValue = null;

        foreach (var method in staticMethods)
        {
            if (method.Parameters.Length == 3)
            {
                var firstType = method.Parameters[0].Type;
                var secondType = method.Parameters[1].Type;
                if (!IsDisplayColumnForModel(firstType, modelType, out var displayColumnKeyType))
                {
                    continue;
                }

                if (!IsRowPresentationForModel(secondType, modelType, out var projectionKeyType))
                {
                    continue;
                }

                if (!SymbolEqualityComparer.Default.Equals(method.Parameters[2].Type, valueType))
                {
                    continue;
                }

                displayColumnProjectionAndValue = new SentimentCalculatorDescriptor(
                    calculatorType,
                    calculatorMethod,
                    SentimentParameterKind.DisplayColumnProjectionAndValue,
                    method,
                    projectionKeyType,
                    displayColumnKeyType);
                continue;
            }

            if (method.Parameters.Length == 2)
            {
                var firstType = method.Parameters[0].Type;
                if (IsRowPresentationForModel(firstType, modelType, out var projectionKeyType))
                {
                    if (SymbolEqualityComparer.Default.Equals(method.Parameters[1].Type, valueType))
                    {
                        projectionAndValue = new SentimentCalculatorDescriptor(
                            calculatorType,
                            calculatorMethod,
                            SentimentParameterKind.ProjectionAndValue,
                            method,
                            projectionKeyType,
                            null);
                    }
                }

                if (SymbolEqualityComparer.Default.Equals(firstType, modelType) &&
                    SymbolEqualityComparer.Default.Equals(method.Parameters[1].Type, valueType) &&
                    rowAndValue is null)
                {
                    rowAndValue = new SentimentCalculatorDescriptor(
                        calculatorType,
                        calculatorMethod,
                        SentimentParameterKind.RowAndValue,
                        method,
                        null,
                        null);
                }
            }

            if (method.Parameters.Length == 1 && SymbolEqualityComparer.Default.Equals(method.Parameters[0].Type, valueType) && valueOnly is null)
            {
                valueOnly = new SentimentCalculatorDescriptor(
                    calculatorType,
                    calculatorMethod,
                    SentimentParameterKind.ValueOnly,
                    method,
                    null,
                    null);
            }
        }

        return displayColumnProjectionAndValue ?? projectionAndValue ?? rowAndValue ?? valueOnly;
    }

    private static bool IsRowPresentationForModel(ITypeSymbol type, ITypeSymbol modelType, out ITypeSymbol? keyType)
    {
        keyType = null;

        if (type is not INamedTypeSymbol named ||
            named.TypeArguments.Length != 2 ||
            !string.Equals(named.Name, "RowPresentation", StringComparison.Ordinal) ||
            named.ContainingNamespace is null ||
            !string.Equals(named.ContainingNamespace.ToDisplayString(), AttributeNamespace, StringComparison.Ordinal))
        {
            return false;
        }

        if (!SymbolEqualityComparer.Default.Equals(named.TypeArguments[0], modelType))
        {
            return false;
        }

        keyType = named.TypeArguments[1];
        return true;
    }

    private static bool IsDisplayColumnForModel(ITypeSymbol type, ITypeSymbol modelType, out ITypeSymbol? keyType)
    {
        keyType = null;

        if (type is not INamedTypeSymbol named ||
            (named.TypeArguments.Length != 2 && named.TypeArguments.Length != 3) ||
            !string.Equals(named.Name, "DisplayColumn", StringComparison.Ordinal) ||
            named.ContainingNamespace is null ||
            !string.Equals(named.ContainingNamespace.ToDisplayString(), AttributeNamespace, StringComparison.Ordinal))
        {
            return false;
        }

        if (!SymbolEqualityComparer.Default.Equals(named.TypeArguments[0], modelType))
        {
            return false;
        }

        keyType = named.TypeArguments[1];
        return true;
    }

    private static string? BuildSentimentCalculatorExpression(
        ColumnMetadata column,
        string modelTypeName,
        ITypeSymbol keyTypeSymbol,
        string keyTypeName)
    {
        var calculator = column.SentimentCalculator;
        if (calculator is null)
        {
            return null;
        }

        var calculatorTypeName = calculator.CalculatorType.ToDisplayString(FullyQualifiedFormat);
        var valueTypeName = column.TypeSymbol.ToDisplayString(FullyQualifiedFormat);
        var projectionTypeName = $"global::VirtualGrid.Common.RowPresentation<{modelTypeName}, {keyTypeName}>";
        var displayColumnTypeName = $"global::VirtualGrid.Common.DisplayColumn<{modelTypeName}, {keyTypeName}, {valueTypeName}>";

        switch (calculator.ParameterKind)
        {
            case SentimentParameterKind.DisplayColumnProjectionAndValue:
            {
                if (calculator.DisplayColumnKeyType is not null &&
                    !SymbolEqualityComparer.Default.Equals(calculator.DisplayColumnKeyType, keyTypeSymbol))
                {
                    return null;
                }

                if (calculator.ProjectionKeyType is not null &&
                    !SymbolEqualityComparer.Default.Equals(calculator.ProjectionKeyType, keyTypeSymbol))
                {
                    return null;
                }

                return $"{calculatorTypeName}.{calculator.MethodName}";
            }
            case SentimentParameterKind.ProjectionAndValue:
            {
                if (calculator.ProjectionKeyType is not null &&
                    !SymbolEqualityComparer.Default.Equals(calculator.ProjectionKeyType, keyTypeSymbol))
                {
                    return null;
                }

                return $"static ({displayColumnTypeName} _, {projectionTypeName} projection, {valueTypeName} value) => {calculatorTypeName}.{calculator.MethodName}(projection, value)";
            }
            case SentimentParameterKind.RowAndValue:
            {
                return $"static ({displayColumnTypeName} _, {projectionTypeName} projection, {valueTypeName} value) => {calculatorTypeName}.{calculator.MethodName}(projection.Row, value)";
            }
            case SentimentParameterKind.ValueOnly:
            {
                return $"static ({displayColumnTypeName} _, {projectionTypeName} _, {valueTypeName} value) => {calculatorTypeName}.{calculator.MethodName}(value)";
            }
            default:
            {
                return null;
            }
        }
    }
}
