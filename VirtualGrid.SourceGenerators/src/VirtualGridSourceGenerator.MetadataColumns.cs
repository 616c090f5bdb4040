/*
 * Builds grid column descriptions from the static methods of a metadata class. Each method that
 * takes the model and is marked with either the grid column attribute or the calculated column
 * attribute becomes one ColumnMetadata, and its accessor is the expression "static model =>
 * Name(model)". Attribute arguments are read first, and then a cell attribute on the return type
 * can add settings, aggregation, sentiment and group-key data. Both branches share one autoOrder
 * counter. At the end, columns that share a member name are reduced to one: a key column wins over
 * the others, and after that the lowest Order wins. The result is sorted by Order and then by
 * member name.
 */
using System;
using System.Collections.Immutable;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using VirtualGrid;

namespace VirtualGrid.SourceGenerators
{
    public sealed partial class VirtualGridSourceGenerator : ISourceGenerator
    {
        /// <summary>
        /// The Dictionary arguments are only passed on to GetCellAttribute and
        /// TryGetWrapperDescriptor. The calculated column attribute symbol may be null, and in that
        /// case only grid column methods are collected.
        /// </summary>
        private static IReadOnlyList<ColumnMetadata> GetMetadataColumnMembers(
            GeneratorExecutionContext context,
            INamedTypeSymbol metadataClassSymbol,
            INamedTypeSymbol modelSymbol,
            INamedTypeSymbol gridColumnAttributeSymbol,
            INamedTypeSymbol gridCalculatedColumnAttributeSymbol,
            INamedTypeSymbol keyColumnAttributeSymbol,
            INamedTypeSymbol cellAttributeSymbol,
            Dictionary<string, AttributeData> cellMetadataOverrides,
            Dictionary<string, WrapperDescriptor> generatedWrappers)
        {
            var columns = new List<ColumnMetadata>();
            // Shared by both attribute branches, so a method that has no explicit order takes the
            // next value from one sequence across the whole class.
            var autoOrder = 0;

            // Methods are visited in the order OrderByLocation returns, and that order is the
            // order autoOrder values are handed out.
            var methods = OrderByLocation(metadataClassSymbol
                .GetMembers()
                .OfType<IMethodSymbol>());

            foreach (var method in methods)
            {
                // Compiler-generated members and instance methods never become columns, because
                // the accessor calls the method statically with only the model.
                if (method.IsImplicitlyDeclared || !method.IsStatic)
                {
                    continue;
                }

                var columnAttribute = method.GetAttributes()
                    .FirstOrDefault(a => SymbolEqualityComparer.Default.Equals(a.AttributeClass, gridColumnAttributeSymbol));

                // When the calculated attribute type could not be resolved, the lookup is skipped
                // entirely and only plain grid columns are produced.
                var calculatedColumnAttribute = gridCalculatedColumnAttributeSymbol == null
                    ? null
                    : method.GetAttributes()
                        .FirstOrDefault(a => SymbolEqualityComparer.Default.Equals(a.AttributeClass, gridCalculatedColumnAttributeSymbol));

                if (columnAttribute is null && calculatedColumnAttribute is null)
                {
                    continue;
                }

                // The grid column attribute takes precedence. A method that carries both
                // attributes is handled only here and never reaches the calculated branch, even
                // when the signature check below rejects it.
                if (columnAttribute is not null)
                {
                    // The accessor passes exactly one model argument, so only non-void methods
                    // with a single parameter of exactly the model type qualify. Any other shape
                    // is dropped silently.
                    if (method.ReturnsVoid || method.Parameters.Length != 1)
                    {
                        continue;
                    }

                    if (!SymbolEqualityComparer.Default.Equals(method.Parameters[0].Type, modelSymbol))
                    {
                        continue;
                    }

                    // With no title argument the method name is shown, for example a method named
                    // Price gets the title "Price".
                    var title = GetConstructorArgument<string>(columnAttribute, 0) ?? method.Name;
                    var order = GetOrder(columnAttribute, ref autoOrder);
                    var allowSort = GetNamedArgument(columnAttribute, "AllowSort", true);
                    var allowGroup = GetNamedArgument(columnAttribute, "AllowGroup", false);
                    var exportable = GetNamedArgument(columnAttribute, "Exportable", false);
                    // An explicit Aggregate value, true or false, always wins. Only when the
                    // argument is absent can the return type switch aggregation on through
                    // ShouldEnableDefaultAggregation.
                    var hasExplicitAggregate = TryGetNamedArgument<bool>(columnAttribute, "Aggregate", out var explicitAggregate);
                    var aggregate = explicitAggregate;
                    if (!hasExplicitAggregate && ShouldEnableDefaultAggregation(method.ReturnType))
                    {
                        aggregate = true;
                    }
                    string? aggregatorExpression = null;
                    var cellSettingsType = GetNamedArgument<INamedTypeSymbol?>(columnAttribute, "CellSettingsType", null);
                    var columnType = GetNamedArgument<INamedTypeSymbol?>(columnAttribute, "ColumnType", null);
                    var groupCellColumnType = GetNamedArgument<INamedTypeSymbol?>(columnAttribute, "GroupCellColumnType", null);
                    var visibleByDefault = GetNamedArgument(columnAttribute, "VisibleByDefault", true);
                    var columnWidth = GetNamedArgument<string?>(columnAttribute, "ColumnWidth", null);
                    var canBeHidden = GetNamedArgument(columnAttribute, "CanBeHidden", true);
                    var canBeShown = GetNamedArgument(columnAttribute, "CanBeShown", true);
                    // Format stays null when the argument is absent, so that "not set" can be told
                    // apart from an explicit value.
                    var format = TryGetNamedArgument<int>(columnAttribute, "Format", out var formatRawValue)
                        ? (int?)formatRawValue
                        : null;
                    var sentimentCalculatorType = GetNamedArgument<INamedTypeSymbol?>(columnAttribute, "SentimentCalculatorType", null);
                    var sentimentCalculatorMethodName = GetNamedArgument<string?>(columnAttribute, "SentimentCalculatorMethodName", null);
                    // The sentiment calculator from the column attribute is kept in preference to
                    // one found later on the cell attribute.
                    var sentimentCalculator = TryGetSentimentCalculator(columnAttribute, modelSymbol, method.ReturnType);

                    // These warnings are diagnostics only; the column is still generated.
                    if (IsNonNullableEnum(method.ReturnType))
                    {
                        ReportNonNullableEnumWarning(context, method);
                    }

                    if (IsNonNullableBoolean(method.ReturnType))
                    {
                        ReportNonNullableBooleanWarning(context, method);
                    }

                    // Only plain grid columns can be keys. Calculated columns always pass false,
                    // and the key flag decides which column survives a member-name clash.
                    var isKey = HasAttribute(method, keyColumnAttributeSymbol);
                    WrapperDescriptor? wrapperDescriptor = null;
                    string? cellGroupKeyExpression = null;

                    // Cell metadata applies only when the return type is a named type that has a
                    // cell attribute, either directly or through the override dictionary.
                    if (method.ReturnType is INamedTypeSymbol namedReturn)
                    {
                        var cellAttribute = GetCellAttribute(namedReturn, cellAttributeSymbol, cellMetadataOverrides);
                        if (cellAttribute is not null)
                        {
                            // When GetNonNullableType returns null, the return type itself is used
                            // as the cell model type.
                            var cellModelType = GetNonNullableType(namedReturn) ?? namedReturn;
                            var cellModelTypeName = cellModelType.ToDisplayString(FullyQualifiedFormat);

                            var cellSettings = GetNamedArgument<INamedTypeSymbol?>(cellAttribute, "Settings", null);
                            // Settings precedence: the column's CellSettingsType first, then the
                            // cell attribute's Settings.
                            if (cellSettingsType is null && cellSettings is not null)
                            {
                                cellSettingsType = cellSettings;
                            }

                            // The wrapper descriptor is looked up only when neither the column nor
                            // the cell supplies a settings type, so a resolved settings type
                            // leaves wrapperDescriptor null.
                            if (cellSettingsType is null
                                && TryGetWrapperDescriptor(generatedWrappers, cellModelTypeName, null, out wrapperDescriptor)
                                && cellSettings is not null)
                            {
                                cellSettingsType = cellSettings;
                            }

                            // This always runs for grid columns and may change both the aggregate
                            // flag and the aggregator expression, even when Aggregate was set
                            // explicitly.
                            ApplyCellAggregation(cellAttribute, cellModelType ?? namedReturn, ref aggregate, ref aggregatorExpression);

                            if (sentimentCalculator is null)
                            {
                                sentimentCalculator = TryGetSentimentCalculator(cellAttribute, modelSymbol, method.ReturnType);
                            }

                            if (cellGroupKeyExpression is null)
                            {
                                // The cell's group-key selector receives the call expression, for
                                // example "Price(model)", so that it can be built on top of the
                                // column value.
                                cellGroupKeyExpression = TryGetCellGroupKeySelectorExpression(cellAttribute, cellModelType ?? namedReturn, method.Name + "(model)");
                            }

                            // A cell that provides a group key makes the column groupable,
                            // whatever AllowGroup says.
                            if (!string.IsNullOrWhiteSpace(cellGroupKeyExpression))
                            {
                                allowGroup = true;
                            }
                        }
                    }

                    columns.Add(new ColumnMetadata(
                        method.Name,
                        method.ReturnType,
                        title,
                        order,
                        exportable,
                        allowSort,
                        allowGroup,
                        aggregate,
                        visibleByDefault,
                        canBeHidden,
                        canBeShown,
                        isKey,
                        "static model => " + method.Name + "(model)",
                        aggregatorExpression,
                        cellGroupKeyExpression,
                        sentimentCalculator,
                        cellSettingsType,
                        columnType,
                        groupCellColumnType,
                        columnWidth,
                        requiresProjectionValue: true,
                        cellWrapperDescriptor: wrapperDescriptor,
                        providedByViewModel: false,
                        format: format));

                    // Skips the calculated branch so that one method never produces two columns.
                    continue;
                }

                // The calculated branch applies the same signature rules as grid columns:
                // non-void, with a single parameter of the model type.
                if (calculatedColumnAttribute is null || method.ReturnsVoid)
                {
                    continue;
                }

                if (method.Parameters.Length != 1)
                {
                    continue;
                }

                if (!SymbolEqualityComparer.Default.Equals(method.Parameters[0].Type, modelSymbol))
                {
                    continue;
                }

                var calculatedTitle = GetConstructorArgument<string>(calculatedColumnAttribute, 0) ?? method.Name;
                var calculatedOrder = GetOrder(calculatedColumnAttribute, ref autoOrder);
                var calculatedAllowSort = GetNamedArgument(calculatedColumnAttribute, "AllowSort", true);
                var calculatedAllowGroup = GetNamedArgument(calculatedColumnAttribute, "AllowGroup", false);
                var calculatedExportable = GetNamedArgument(calculatedColumnAttribute, "Exportable", false);
                // MemberName lets a calculated column appear under a name other than its method.
                // If it matches another column's name, the final de-duplication keeps only one of
                // them.
                var calculatedMemberName = GetNamedArgument<string?>(calculatedColumnAttribute, "MemberName", null);
                var calculatedExplicitAggregate = TryGetNamedArgument<bool>(calculatedColumnAttribute, "Aggregate", out var calculatedAggregate);
                var calculatedCellSettingsType = GetNamedArgument<INamedTypeSymbol?>(calculatedColumnAttribute, "CellSettingsType", null);
                var calculatedColumnType = GetNamedArgument<INamedTypeSymbol?>(calculatedColumnAttribute, "ColumnType", null);
                var calculatedGroupCellColumnType = GetNamedArgument<INamedTypeSymbol?>(calculatedColumnAttribute, "GroupCellColumnType", null);
                var calculatedVisibleByDefault = GetNamedArgument(calculatedColumnAttribute, "VisibleByDefault", true);
                var calculatedColumnWidth = GetNamedArgument<string?>(calculatedColumnAttribute, "ColumnWidth", null);
                var calculatedCanBeHidden = GetNamedArgument(calculatedColumnAttribute, "CanBeHidden", true);
                var calculatedCanBeShown = GetNamedArgument(calculatedColumnAttribute, "CanBeShown", true);
                var calculatedFormat = TryGetNamedArgument<int>(calculatedColumnAttribute, "Format", out var calculatedFormatRawValue)
                    ? (int?)calculatedFormatRawValue
                    : null;

                var calculatedAggregatorType = GetNamedArgument<INamedTypeSymbol?>(calculatedColumnAttribute, "AggregatorType", null);
                var calculatedAggregatorMethodName = GetNamedArgument<string?>(calculatedColumnAttribute, "AggregatorMethodName", null);
                string? calculatedAggregatorExpression = null;
                // Example: AggregatorMethodName "Sum" with AggregatorType Totals gives the display
                // name of Totals followed by ".Sum". Without AggregatorType, the method's return
                // type is used as the qualifier.
                if (!string.IsNullOrWhiteSpace(calculatedAggregatorMethodName))
                {
                    calculatedAggregatorExpression = (calculatedAggregatorType as ITypeSymbol ?? method.ReturnType)
                        .ToDisplayString(FullyQualifiedFormat) + "." + calculatedAggregatorMethodName;
                }

                // UseDefaultAggregation is resolved in order. An explicit Aggregate=false clears
                // it, Aggregate=true sets it, and when Aggregate is absent it is set if the return
                // type qualifies and no aggregator method was named.
                var calculatedUseDefaultAggregation = GetNamedArgument(calculatedColumnAttribute, "UseDefaultAggregation", false);
                if (calculatedExplicitAggregate && !calculatedAggregate)
                {
                    calculatedUseDefaultAggregation = false;
                }

                if (calculatedAggregate)
                {
                    calculatedUseDefaultAggregation = true;
                }

                // Example: Aggregate absent, UseDefaultAggregation false, a qualifying return type
                // and no AggregatorMethodName gives true here, and so aggregation is enabled.
                if (!calculatedExplicitAggregate && ShouldEnableDefaultAggregation(method.ReturnType) && string.IsNullOrWhiteSpace(calculatedAggregatorExpression))
                {
                    calculatedUseDefaultAggregation = true;
                }

                // A named aggregator method enables aggregation on its own. For example,
                // Aggregate=false together with AggregatorMethodName "Sum" still yields true.
                bool enableAggregation = calculatedAggregate
                    || calculatedUseDefaultAggregation
                    || !string.IsNullOrWhiteSpace(calculatedAggregatorExpression);

                var calculatedSentimentCalculatorType = GetNamedArgument<INamedTypeSymbol?>(calculatedColumnAttribute, "SentimentCalculatorType", null);
                var calculatedSentimentCalculatorMethodName = GetNamedArgument<string?>(calculatedColumnAttribute, "SentimentCalculatorMethodName", null);
                var calculatedSentimentCalculator = TryGetSentimentCalculator(calculatedColumnAttribute, modelSymbol, method.ReturnType);

                // Calculated columns warn only for non-nullable enums. The boolean warning is
                // issued only in the grid column branch.
                if (IsNonNullableEnum(method.ReturnType))
                {
                    ReportNonNullableEnumWarning(context, method);
                }

                var calculatedGroupKeySelectorType = GetNamedArgument<INamedTypeSymbol?>(calculatedColumnAttribute, "GroupKeySelectorType", null);
                var calculatedGroupKeySelectorMethodName = GetNamedArgument<string?>(calculatedColumnAttribute, "GroupKeySelectorMethodName", null);
                string? calculatedGroupKeyExpression = null;
                // A group key selector needs both the type and the method name. When both are
                // present it makes the column groupable, and it blocks the cell's group-key
                // selector below.
                if (calculatedGroupKeySelectorType is not null && !string.IsNullOrWhiteSpace(calculatedGroupKeySelectorMethodName))
                {
                    calculatedGroupKeyExpression = calculatedGroupKeySelectorType
                        .ToDisplayString(FullyQualifiedFormat) + "." + calculatedGroupKeySelectorMethodName;
                    calculatedAllowGroup = true;
                }

                if (calculatedMemberName is null)
                {
                    calculatedMemberName = method.Name;
                }

                var calculatedMemberNameValue = calculatedMemberName;
                // The accessor always calls the method by its own name, even when MemberName
                // renames the column.
                var calculatedExpression = "static model => " + method.Name + "(model)";
                WrapperDescriptor? calculatedWrapperDescriptor = null;

                if (method.ReturnType is INamedTypeSymbol calculatedNamedReturn)
                {
                    // Cell handling mirrors the grid column branch, with one exception: cell
                    // aggregation is skipped when Aggregate was explicitly false.
                    var calculatedCellAttribute = GetCellAttribute(calculatedNamedReturn, cellAttributeSymbol, cellMetadataOverrides);
                    if (calculatedCellAttribute is not null)
                    {
                        var calculatedCellModelType = GetNonNullableType(calculatedNamedReturn) ?? calculatedNamedReturn;
                        var calculatedCellModelTypeName = calculatedCellModelType.ToDisplayString(FullyQualifiedFormat);

                        var calculatedCellSettings = GetNamedArgument<INamedTypeSymbol?>(calculatedCellAttribute, "Settings", null);
                        if (calculatedCellSettingsType is null && calculatedCellSettings is not null)
                        {
                            calculatedCellSettingsType = calculatedCellSettings;
                        }

                        if (calculatedCellSettingsType is null
                            && TryGetWrapperDescriptor(generatedWrappers, calculatedCellModelTypeName, null, out calculatedWrapperDescriptor)
                            && calculatedCellSettings is not null)
                        {
                            calculatedCellSettingsType = calculatedCellSettings;
                        }

                        // With Aggregate explicitly false, the cell attribute cannot switch
                        // aggregation back on. That case can still produce true through an
                        // aggregator expression computed above.
                        if (!calculatedExplicitAggregate || calculatedAggregate)
                        {
                            ApplyCellAggregation(calculatedCellAttribute, calculatedCellModelType ?? calculatedNamedReturn, ref enableAggregation, ref calculatedAggregatorExpression);
                        }

                        // Sentiment and group key from the calculated attribute keep priority. The
                        // cell attribute only fills values that are still missing.
                        if (calculatedSentimentCalculator is null)
                        {
                            calculatedSentimentCalculator = TryGetSentimentCalculator(calculatedCellAttribute, modelSymbol, method.ReturnType);
                        }

                        if (calculatedGroupKeyExpression is null)
                        {
                            calculatedGroupKeyExpression = TryGetCellGroupKeySelectorExpression(calculatedCellAttribute, calculatedCellModelType ?? calculatedNamedReturn, method.Name + "(model)");
                        }

                        if (!string.IsNullOrWhiteSpace(calculatedGroupKeyExpression))
                        {
                            calculatedAllowGroup = true;
                        }
                    }
                }

                // The key flag is fixed to false, so a calculated column loses to a key column
                // with the same member name during de-duplication.
                columns.Add(new ColumnMetadata(
                    calculatedMemberNameValue,
                    method.ReturnType,
                    calculatedTitle,
                    calculatedOrder,
                    calculatedExportable,
                    calculatedAllowSort,
                    calculatedAllowGroup,
                    enableAggregation,
                    calculatedVisibleByDefault,
                    calculatedCanBeHidden,
                    calculatedCanBeShown,
                    false,
                    calculatedExpression,
                    calculatedAggregatorExpression,
                    calculatedGroupKeyExpression,
                    calculatedSentimentCalculator,
                    calculatedCellSettingsType,
                    calculatedColumnType,
                    calculatedGroupCellColumnType,
                    calculatedColumnWidth,
                    requiresProjectionValue: true,
                    cellWrapperDescriptor: calculatedWrapperDescriptor,
                    providedByViewModel: false,
                    format: calculatedFormat));
            }

            // Sort by Order, then MemberName to avoid duplicate property issues
            return columns.GroupBy(m => m.MemberName, StringComparer.Ordinal)
                .Select(g => g.OrderBy(m => m.IsKey ? 0 : 1).ThenBy(m => m.Order).First())
                .OrderBy(m => m.Order).ThenBy(m => m.MemberName, StringComparer.Ordinal).ToList();
        }
    }
}
