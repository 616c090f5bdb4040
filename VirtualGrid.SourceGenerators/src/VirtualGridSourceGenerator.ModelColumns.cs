/*
 * Builds the grid column descriptions for one model class by walking its members in
 * source-location order. Properties and fields with the grid column attribute, static
 * one-parameter methods with the grid column attribute, and static methods taking the model class
 * with the calculated column attribute each become a column. For each one it reads title, order,
 * sort, group, export, visibility, width, format and aggregation settings, and warns on
 * non-nullable enum and boolean types. A cell attribute found on the value type can then supply
 * settings type, wrapper, aggregation, sentiment calculator and group key selector. Selectors are
 * emitted as C# source text over a parameter named model, and the result keeps one column per
 * member name, sorted by order.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Microsoft.CodeAnalysis;

namespace VirtualGrid.SourceGenerators
{
    public sealed partial class VirtualGridSourceGenerator : ISourceGenerator
    {
        /// <summary>
        /// Returns the columns for classSymbol. The attribute symbols are compared with
        /// SymbolEqualityComparer, so they must be the resolved attribute classes from the current
        /// compilation. The calculated-column and cell attribute symbols may be null, and then
        /// those features are skipped. cellMetadataOverrides and generatedWrappers are only passed
        /// on to the lookup helpers and are not changed here. Members that match no branch, such as
        /// an instance method or a property with only the calculated attribute, produce no column
        /// and no diagnostic.
        /// </summary>
        private static IReadOnlyList<ColumnMetadata> GetColumnMembers(
            GeneratorExecutionContext context,
            INamedTypeSymbol classSymbol,
            INamedTypeSymbol gridColumnAttributeSymbol,
            INamedTypeSymbol? gridCalculatedColumnAttributeSymbol,
            INamedTypeSymbol keyColumnAttributeSymbol,
            INamedTypeSymbol? cellAttributeSymbol,
            Dictionary<string, AttributeData> cellMetadataOverrides,
            Dictionary<string, WrapperDescriptor> generatedWrappers)
        {
            // Collects columns in source order, duplicates included. Only the final query below
            // removes duplicates and fixes the order.
            var result = new List<ColumnMetadata>();
            // Running fallback order passed by reference to every GetOrder call. Whatever GetOrder
            // does to it carries over to later members, so reordering members in source can change
            // the orders of columns that set no explicit order.
            var defaultOrder = 0;

            // Source-location order matters: it decides how defaultOrder advances, and which
            // duplicate survives when two columns tie on key flag and order.
            foreach (var member in OrderByLocation(classSymbol.GetMembers()))
            {
                // Only the first matching attribute is used, so a second grid column attribute on
                // the same member is ignored.
                var gridColumnAttribute = member.GetAttributes().FirstOrDefault(a =>
                    SymbolEqualityComparer.Default.Equals(a.AttributeClass, gridColumnAttributeSymbol));

                // The calculated attribute is only looked for on methods. On properties and fields
                // it stays null even if present, so it can never make a field or property a
                // column.
                var calculatedAttribute = gridCalculatedColumnAttributeSymbol is null || member is not IMethodSymbol
                    ? null
                    : member.GetAttributes().FirstOrDefault(a =>
                        SymbolEqualityComparer.Default.Equals(a.AttributeClass, gridCalculatedColumnAttributeSymbol));

                // A member with neither attribute is not a column. This includes
                // compiler-generated accessors, which carry no such attributes unless applied to
                // them directly.
                if (gridColumnAttribute is null && calculatedAttribute is null)
                {
                    continue;
                }

                // Property and field branch. gridColumnAttribute is non-null here, so every
                // setting below comes from the grid column attribute.
                if (gridColumnAttribute is not null && member is (IPropertySymbol or IFieldSymbol))
                {
                    // The first constructor argument is the title. A missing or null argument
                    // falls back to the member name, e.g. a property named UnitPrice gets the
                    // title UnitPrice.
                    var titleArg = GetConstructorArgument<string>(gridColumnAttribute ?? calculatedAttribute!, 0) ?? member.Name;
                    // Reads the explicit order if any, otherwise GetOrder works from the shared
                    // defaultOrder counter.
                    var order = GetOrder(gridColumnAttribute ?? calculatedAttribute!, ref defaultOrder);
                    var allowSort = GetNamedArgument(gridColumnAttribute ?? calculatedAttribute!, "AllowSort", true);
                    var allowGroup = GetNamedArgument(gridColumnAttribute ?? calculatedAttribute!, "AllowGroup", false);
                    var exportable = GetNamedArgument(gridColumnAttribute ?? calculatedAttribute!, "Exportable", false);
                    // aggregateSpecified tells an explicit Aggregate = false apart from an omitted
                    // Aggregate. Both leave aggregate false, but only the omitted case lets the
                    // type-based default below turn aggregation on.
                    var aggregateSpecified = TryGetNamedArgument<bool>(
                        gridColumnAttribute ?? calculatedAttribute!,
                        "Aggregate",
                        out var aggregate);
                    // The default aggregation function class starts empty. Only
                    // ApplyCellAggregation can fill it in this branch.
                    var useDefaultAggregation = aggregate;
                    var defaultAggregationFunctionClass = (string?)null;
                    var cellSettingsType = GetNamedArgument<INamedTypeSymbol?>(
                        gridColumnAttribute ?? calculatedAttribute!,
                        "CellSettingsType",
                        null);
                    var columnType = GetNamedArgument<INamedTypeSymbol?>(
                        gridColumnAttribute ?? calculatedAttribute!,
                        "ColumnType",
                        null);
                    var groupCellColumnType = GetNamedArgument<INamedTypeSymbol?>(
                        gridColumnAttribute ?? calculatedAttribute!,
                        "GroupCellColumnType",
                        null);
                    var visibleByDefault = GetNamedArgument(gridColumnAttribute ?? calculatedAttribute!, "VisibleByDefault", true);
                    var columnWidth = GetNamedArgument<string?>(gridColumnAttribute ?? calculatedAttribute!, "ColumnWidth", null);
                    var canBeHidden = GetNamedArgument(gridColumnAttribute ?? calculatedAttribute!, "CanBeHidden", true);
                    var canBeShown = GetNamedArgument(gridColumnAttribute ?? calculatedAttribute!, "CanBeShown", true);
                    // Format stays null when the named argument is absent, so a format of 0 is
                    // kept distinct from "not set".
                    int? format = TryGetNamedArgument<int>(gridColumnAttribute ?? calculatedAttribute!, "Format", out var metadataFormat)
                        ? metadataFormat
                        : null;
                    // Both arms are reachable in this branch, so memberType is the declared type
                    // of the property or field.
                    var memberType = member switch
                    {
                        IPropertySymbol property => property.Type,
                        IFieldSymbol field => field.Type,
                        _ => null
                    };
                    if (memberType is not null)
                    {
                        // Example: a property of a type ShouldEnableDefaultAggregation accepts
                        // gets aggregation with no Aggregate argument, but Aggregate = false keeps
                        // it off because aggregateSpecified is then true.
                        if (!aggregateSpecified && ShouldEnableDefaultAggregation(memberType))
                        {
                            useDefaultAggregation = true;
                        }

                        // These are warnings only. The column is still produced for non-nullable
                        // enum and boolean members.
                        if (IsNonNullableEnum(memberType))
                        {
                            ReportNonNullableEnumWarning(context, member);
                        }

                        if (IsNonNullableBoolean(memberType))
                        {
                            ReportNonNullableBooleanWarning(context, member);
                        }

                        // The column attribute's sentiment calculator takes precedence. The cell
                        // attribute is consulted only if this returns null.
                        var sentimentCalculator = TryGetSentimentCalculator(
                            gridColumnAttribute ?? calculatedAttribute!,
                            classSymbol,
                            memberType);

                        // Only this branch and the method grid column branch honor the key column
                        // attribute. Calculated columns always pass false.
                        var keyColumn = HasAttribute(member, keyColumnAttributeSymbol);
                        // Generated source text, not a delegate. For a member Price it reads
                        // static model => model.Price, so the member must be reachable by name
                        // from the generated code.
                        var keySelectorExpression = $"static model => model.{member.Name}";
                        // Always passed as false from every branch in this method.
                        var isNullableCell = false;
                        WrapperDescriptor? cellWrapper = null;
                        string? cellGroupKeySelectorExpression = null;

                        // Cell attribute lookup needs a named type. Array, pointer and
                        // type-parameter member types skip it and keep only the column attribute
                        // settings.
                        if (memberType is INamedTypeSymbol namedMemberType)
                        {
                            // Looks up a cell attribute for the member type, with
                            // cellMetadataOverrides passed in as well. A null result means the
                            // column uses only the column attribute values.
                            var cellAttribute = GetCellAttribute(namedMemberType, cellAttributeSymbol, cellMetadataOverrides);
                            if (cellAttribute is not null)
                            {
                                // GetNonNullableType may return null. Each use falls back to the
                                // declared type through ??, so nullable and non-nullable forms of
                                // a cell type can share one wrapper, aggregation and group-key
                                // lookup.
                                var underlyingType = GetNonNullableType(namedMemberType);
                                var wrapperType = (underlyingType ?? namedMemberType).ToDisplayString(FullyQualifiedFormat);
                                var cellSettings = GetNamedArgument<INamedTypeSymbol?>(cellAttribute, "Settings", null);
                                // Precedence for the settings type: the column attribute's
                                // CellSettingsType, then the cell attribute's Settings.
                                if (cellSettingsType is null && cellSettings is not null)
                                {
                                    cellSettingsType = cellSettings;
                                }
                                // The wrapper lookup runs only when neither attribute named a
                                // settings type. Otherwise cellWrapper stays null and the column
                                // uses the explicit settings type.
                                if (cellSettingsType is null && TryGetWrapperDescriptor(generatedWrappers, wrapperType, null, out cellWrapper))
                                {
                                    if (cellSettings is not null)
                                    {
                                        cellSettingsType = cellSettings;
                                    }
                                }
                                // Cell-level aggregation applies unless Aggregate was explicitly
                                // false. It may change both the flag and the function class
                                // through the ref arguments.
                                if (!aggregateSpecified || aggregate)
                                {
                                    ApplyCellAggregation(cellAttribute, underlyingType ?? namedMemberType, ref useDefaultAggregation, ref defaultAggregationFunctionClass);
                                }
                                if (sentimentCalculator is null)
                                {
                                    sentimentCalculator = TryGetSentimentCalculator(cellAttribute, classSymbol, memberType);
                                }
                                // The group key selector is always null on reaching this point in
                                // this branch, so the cell attribute is the only source of a group
                                // key for member columns.
                                if (cellGroupKeySelectorExpression is null)
                                {
                                    // The access text passed in is the member read without the
                                    // lambda head, e.g. model.Price, for the helper to embed in
                                    // the selector it builds.
                                    cellGroupKeySelectorExpression = TryGetCellGroupKeySelectorExpression(
                                        cellAttribute,
                                        underlyingType ?? namedMemberType,
                                        $"model.{member.Name}");
                                }
                                // A usable group key selector forces grouping on, even when the
                                // column attribute set AllowGroup = false.
                                if (!string.IsNullOrWhiteSpace(cellGroupKeySelectorExpression))
                                {
                                    allowGroup = true;
                                }
                            }
                        }

                        // The literal false in the twenty-first position is the one positional
                        // flag that differs from the two method branches, which pass true.
                        result.Add(new ColumnMetadata(
                            member.Name,
                            memberType,
                            titleArg,
                            order,
                            exportable,
                            allowSort,
                            allowGroup,
                            useDefaultAggregation,
                            visibleByDefault,
                            canBeHidden,
                            canBeShown,
                            keyColumn,
                            keySelectorExpression,
                            defaultAggregationFunctionClass,
                            cellGroupKeySelectorExpression,
                            sentimentCalculator,
                            cellSettingsType,
                            columnType,
                            groupCellColumnType,
                            columnWidth,
                            false,
                            cellWrapper,
                            isNullableCell,
                            format));
                    }
                }
                else if (gridColumnAttribute is not null && member is IMethodSymbol methodSymbol)
                {
                    // Method branch for the grid column attribute. Compiler-generated, instance
                    // and void methods are skipped silently, with no diagnostic.
                    if (methodSymbol.IsImplicitlyDeclared || !methodSymbol.IsStatic || methodSymbol.ReturnsVoid)
                    {
                        continue;
                    }

                    // Exactly one parameter is required. Its type is not compared with the model
                    // class here, unlike the calculated-column branch.
                    if (methodSymbol.Parameters.Length != 1)
                    {
                        continue;
                    }

                    // Same defaults as the property branch: the title falls back to the method
                    // name, AllowSort is true, AllowGroup and Exportable are false.
                    var mdTitle = GetConstructorArgument<string>(gridColumnAttribute, 0) ?? methodSymbol.Name;
                    var mdOrder = GetOrder(gridColumnAttribute, ref defaultOrder);
                    var mdAllowSort = GetNamedArgument(gridColumnAttribute, "AllowSort", true);
                    var mdAllowGroup = GetNamedArgument(gridColumnAttribute, "AllowGroup", false);
                    var mdExportable = GetNamedArgument(gridColumnAttribute, "Exportable", false);
                    var mdAggregateSpecified = TryGetNamedArgument<bool>(gridColumnAttribute, "Aggregate", out var mdAggregate);
                    var mdUseDefaultAggregation = mdAggregate;
                    // The type-based default uses the return type. An explicit Aggregate of either
                    // value overrides it.
                    if (!mdAggregateSpecified && ShouldEnableDefaultAggregation(methodSymbol.ReturnType))
                    {
                        mdUseDefaultAggregation = true;
                    }
                    var mdDefaultAggregationFunctionClass = (string?)null;
                    var mdCellSettingsType = GetNamedArgument<INamedTypeSymbol?>(gridColumnAttribute, "CellSettingsType", null);
                    var mdColumnType = GetNamedArgument<INamedTypeSymbol?>(gridColumnAttribute, "ColumnType", null);
                    var mdGroupCellColumnType = GetNamedArgument<INamedTypeSymbol?>(gridColumnAttribute, "GroupCellColumnType", null);
                    var mdVisibleByDefault = GetNamedArgument(gridColumnAttribute, "VisibleByDefault", true);
                    var mdColumnWidth = GetNamedArgument<string?>(gridColumnAttribute, "ColumnWidth", null);
                    var mdCanBeHidden = GetNamedArgument(gridColumnAttribute, "CanBeHidden", true);
                    var mdCanBeShown = GetNamedArgument(gridColumnAttribute, "CanBeShown", true);
                    int? mdFormat = TryGetNamedArgument<int>(gridColumnAttribute, "Format", out var mdMetadataFormat)
                        ? mdMetadataFormat
                        : null;
                    // The sentiment calculator is resolved against the return type, since the
                    // method's value is what the cell shows.
                    var sentimentCalculator = TryGetSentimentCalculator(
                        gridColumnAttribute,
                        classSymbol,
                        methodSymbol.ReturnType);

                    if (IsNonNullableEnum(methodSymbol.ReturnType))
                    {
                        ReportNonNullableEnumWarning(context, methodSymbol);
                    }

                    if (IsNonNullableBoolean(methodSymbol.ReturnType))
                    {
                        ReportNonNullableBooleanWarning(context, methodSymbol);
                    }
                    // A static method can still be marked as the key column, and that gives it
                    // priority in the duplicate filter at the end.
                    var mdKeyColumn = HasAttribute(member, keyColumnAttributeSymbol);
                    // The selector calls the static method unqualified with the row, e.g. static
                    // model => GetMargin(model), so the generated code must be in scope of
                    // classSymbol's static members.
                    var mdKeySelectorExpression = $"static model => {methodSymbol.Name}(model)";
                    var isNullableCell = false;
                    WrapperDescriptor? cellWrapper = null;
                    string? cellGroupKeySelectorExpression = null;

                    // Same cell attribute resolution as the property branch, applied to the
                    // method's return type.
                    if (methodSymbol.ReturnType is INamedTypeSymbol namedReturnType)
                    {
                        var cellAttribute = GetCellAttribute(namedReturnType, cellAttributeSymbol, cellMetadataOverrides);
                        if (cellAttribute is not null)
                        {
                            var underlyingType = GetNonNullableType(namedReturnType);
                            var wrapperType = (underlyingType ?? namedReturnType).ToDisplayString(FullyQualifiedFormat);
                            var cellSettings = GetNamedArgument<INamedTypeSymbol?>(cellAttribute, "Settings", null);
                            if (mdCellSettingsType is null && cellSettings is not null)
                            {
                                mdCellSettingsType = cellSettings;
                            }
                            if (mdCellSettingsType is null && TryGetWrapperDescriptor(generatedWrappers, wrapperType, null, out cellWrapper))
                            {
                                if (cellSettings is not null)
                                {
                                    mdCellSettingsType = cellSettings;
                                }
                            }
                            // As above, an explicit Aggregate = false blocks cell-level
                            // aggregation.
                            if (!mdAggregateSpecified || mdAggregate)
                            {
                                ApplyCellAggregation(cellAttribute, underlyingType ?? namedReturnType, ref mdUseDefaultAggregation, ref mdDefaultAggregationFunctionClass);
                            }
                            if (sentimentCalculator is null)
                            {
                                sentimentCalculator = TryGetSentimentCalculator(cellAttribute, classSymbol, methodSymbol.ReturnType);
                            }
                            if (cellGroupKeySelectorExpression is null)
                            {
                                // The access text is the call expression, e.g. GetMargin(model),
                                // in place of a member access.
                                cellGroupKeySelectorExpression = TryGetCellGroupKeySelectorExpression(
                                    cellAttribute,
                                    underlyingType ?? namedReturnType,
                                    $"{methodSymbol.Name}(model)");
                            }
                            if (!string.IsNullOrWhiteSpace(cellGroupKeySelectorExpression))
                            {
                                mdAllowGroup = true;
                            }
                        }
                    }

                    // Member name and type come from the method, and the twenty-first positional
                    // flag is true.
                    result.Add(new ColumnMetadata(
                        methodSymbol.Name,
                        methodSymbol.ReturnType,
                        mdTitle,
                        mdOrder,
                        mdExportable,
                        mdAllowSort,
                        mdAllowGroup,
                        mdUseDefaultAggregation,
                        mdVisibleByDefault,
                        mdCanBeHidden,
                        mdCanBeShown,
                        mdKeyColumn,
                        mdKeySelectorExpression,
                        mdDefaultAggregationFunctionClass,
                        cellGroupKeySelectorExpression,
                        sentimentCalculator,
                        mdCellSettingsType,
                        mdColumnType,
                        mdGroupCellColumnType,
                        mdColumnWidth,
                        true,
                        cellWrapper,
                        isNullableCell,
                        mdFormat));
                    // Ends this member's processing. It is equivalent to falling out of the if
                    // chain.
                    continue;
                }
                else if (calculatedAttribute is not null && member is IMethodSymbol method)
                {
                    // Calculated-column branch, reached only for methods that have the calculated
                    // attribute and no grid column attribute. A method with both attributes is
                    // handled by the branch above.
                    if (method.IsImplicitlyDeclared || !method.IsStatic || method.ReturnsVoid)
                    {
                        continue;
                    }

                    if (method.Parameters.Length != 1)
                    {
                        continue;
                    }

                    // The single parameter must be exactly the model class. A method taking a base
                    // class or interface of the model is skipped.
                    if (!SymbolEqualityComparer.Default.Equals(method.Parameters[0].Type, classSymbol))
                    {
                        continue;
                    }

                    // The title and order rules match the other branches. This attribute also
                    // accepts aggregator and group key selector settings, which the grid column
                    // attribute paths do not read.
                    var columnTitle = GetConstructorArgument<string>(calculatedAttribute, 0) ?? method.Name;
                    var order = GetOrder(calculatedAttribute, ref defaultOrder);
                    var allowSort = GetNamedArgument(calculatedAttribute, "AllowSort", true);
                    var allowGroup = GetNamedArgument(calculatedAttribute, "AllowGroup", false);
                    var exportable = GetNamedArgument(calculatedAttribute, "Exportable", false);
                    // An optional MemberName replaces the method name as the column's member name.
                    // That name is the key for the duplicate filter at the end, so it can make
                    // this column compete with a property column of the same name.
                    var memberName = GetNamedArgument<string?>(calculatedAttribute, "MemberName", null);
                    var aggregateSpecified = TryGetNamedArgument<bool>(
                        calculatedAttribute,
                        "Aggregate",
                        out var aggregate);
                    var cellSettingsType = GetNamedArgument<INamedTypeSymbol?>(
                        calculatedAttribute,
                        "CellSettingsType",
                        null);
                    var columnType = GetNamedArgument<INamedTypeSymbol?>(
                        calculatedAttribute,
                        "ColumnType",
                        null);
                    var groupCellColumnType = GetNamedArgument<INamedTypeSymbol?>(
                        calculatedAttribute,
                        "GroupCellColumnType",
                        null);
                    var visibleByDefault = GetNamedArgument(calculatedAttribute, "VisibleByDefault", true);
                    var columnWidth = GetNamedArgument<string?>(calculatedAttribute, "ColumnWidth", null);
                    var canBeHidden = GetNamedArgument(calculatedAttribute, "CanBeHidden", true);
                    var canBeShown = GetNamedArgument(calculatedAttribute, "CanBeShown", true);
                    int? format = TryGetNamedArgument<int>(calculatedAttribute, "Format", out var metadataFormat)
                        ? metadataFormat
                        : null;
                    var aggregatorType = GetNamedArgument<INamedTypeSymbol?>(
                        calculatedAttribute,
                        "AggregatorType",
                        null);
                    var aggregatorMethodName = GetNamedArgument<string?>(calculatedAttribute, "AggregatorMethodName", null);
                    var defaultAggregationFunctionClass = (string?)null;
                    // A blank or whitespace AggregatorMethodName leaves no custom aggregator, and
                    // AggregatorType is then ignored.
                    if (!string.IsNullOrWhiteSpace(aggregatorMethodName))
                    {
                        // Without AggregatorType, the aggregator method is looked up on the
                        // method's return type. For return type Money and method Sum the text is
                        // Money's fully qualified name followed by .Sum.
                        var aggregatorTypeName = (aggregatorType ?? method.ReturnType).ToDisplayString(
                            FullyQualifiedFormat);
                        defaultAggregationFunctionClass = $"{aggregatorTypeName}.{aggregatorMethodName}";
                    }

                    // Starts from the attribute's own UseDefaultAggregation flag, which defaults
                    // to false. The Aggregate checks below override it.
                    var useDefaultAggregation = GetNamedArgument(calculatedAttribute, "UseDefaultAggregation", false);

                    // An explicit Aggregate = false clears UseDefaultAggregation = true.
                    if (aggregateSpecified && !aggregate)
                    {
                        useDefaultAggregation = false;
                    }

                    // Aggregate = true forces default aggregation on whatever
                    // UseDefaultAggregation said.
                    if (aggregate)
                    {
                        useDefaultAggregation = true;
                    }

                    // The type-based default only applies when Aggregate is absent and no custom
                    // aggregator method was named. A named aggregator takes the place of default
                    // aggregation.
                    if (!aggregateSpecified && ShouldEnableDefaultAggregation(method.ReturnType))
                    {
                        if (string.IsNullOrWhiteSpace(defaultAggregationFunctionClass))
                        {
                            useDefaultAggregation = true;
                        }
                    }

                    // The column aggregates if any source asks for it. For example, Aggregate =
                    // false with AggregatorMethodName = Sum still yields true, because the
                    // function class is non-blank.
                    var shouldAggregate = aggregate ||
                        useDefaultAggregation ||
                        !string.IsNullOrWhiteSpace(defaultAggregationFunctionClass);
                    var sentimentCalculator = TryGetSentimentCalculator(
                        calculatedAttribute,
                        classSymbol,
                        method.ReturnType);

                    // Diagnostics use the return type and do not stop the column from being
                    // produced.
                    if (IsNonNullableEnum(method.ReturnType))
                    {
                        ReportNonNullableEnumWarning(context, method);
                    }

                    if (IsNonNullableBoolean(method.ReturnType))
                    {
                        ReportNonNullableBooleanWarning(context, method);
                    }

                    var groupKeySelectorType = GetNamedArgument<INamedTypeSymbol?>(
                        calculatedAttribute,
                        "GroupKeySelectorType",
                        null);
                    var groupKeySelectorMethodName = GetNamedArgument<string?>(calculatedAttribute, "GroupKeySelectorMethodName", null);
                    string? cellGroupKeySelectorExpression = null;
                    // Both the selector type and a non-blank method name are required. With only
                    // one of them set, the explicit selector is ignored and the cell attribute may
                    // still supply one below.
                    if (groupKeySelectorType is not null && !string.IsNullOrWhiteSpace(groupKeySelectorMethodName))
                    {
                        // Produces a method-group reference such as the type's fully qualified
                        // name followed by .ByMonth. It is not a lambda like the cell-derived
                        // selectors, so grouping is turned on as soon as one is configured.
                        cellGroupKeySelectorExpression = $"{groupKeySelectorType.ToDisplayString(FullyQualifiedFormat)}.{groupKeySelectorMethodName}";
                        allowGroup = true;
                    }

                    // The explicit MemberName wins, otherwise the method name is used. This only
                    // renames the column: the key selector below still calls the method by its own
                    // name.
                    string memberNameFinal = memberName ?? method.Name;

                    var columnMemberName = memberNameFinal;
                    // The selector calls the method with the row, as in the other method branch.
                    var keySelectorExpression = $"static model => {method.Name}(model)";
                    var isNullableCell = false;
                    WrapperDescriptor? cellWrapper = null;

                    // Cell attribute resolution follows the other branches, except that cell
                    // aggregation writes into shouldAggregate. This is because the combined flag
                    // has already been computed and is what the column records.
                    if (method.ReturnType is INamedTypeSymbol namedMethodReturnType)
                    {
                        var cellAttribute = GetCellAttribute(namedMethodReturnType, cellAttributeSymbol, cellMetadataOverrides);
                        if (cellAttribute is not null)
                        {
                            var underlyingType = GetNonNullableType(namedMethodReturnType);
                            var wrapperType = (underlyingType ?? namedMethodReturnType).ToDisplayString(FullyQualifiedFormat);
                            var cellSettings = GetNamedArgument<INamedTypeSymbol?>(cellAttribute, "Settings", null);
                            if (cellSettingsType is null && cellSettings is not null)
                            {
                                cellSettingsType = cellSettings;
                            }
                            if (cellSettingsType is null && TryGetWrapperDescriptor(generatedWrappers, wrapperType, null, out cellWrapper))
                            {
                                if (cellSettings is not null)
                                {
                                    cellSettingsType = cellSettings;
                                }
                            }
                            // Again skipped only when Aggregate was explicitly false. A custom
                            // aggregator set above may be changed by ApplyCellAggregation through
                            // its ref argument.
                            if (!aggregateSpecified || aggregate)
                            {
                                ApplyCellAggregation(cellAttribute, underlyingType ?? namedMethodReturnType, ref shouldAggregate, ref defaultAggregationFunctionClass);
                            }
                            if (sentimentCalculator is null)
                            {
                                sentimentCalculator = TryGetSentimentCalculator(cellAttribute, classSymbol, method.ReturnType);
                            }
                            // An explicit group key selector from the attribute takes precedence
                            // over one derived from the cell attribute.
                            if (cellGroupKeySelectorExpression is null)
                            {
                                cellGroupKeySelectorExpression = TryGetCellGroupKeySelectorExpression(
                                    cellAttribute,
                                    underlyingType ?? namedMethodReturnType,
                                    $"{method.Name}(model)");
                            }
                            if (!string.IsNullOrWhiteSpace(cellGroupKeySelectorExpression))
                            {
                                allowGroup = true;
                            }
                        }
                    }

                    // The key column flag is always false for calculated columns, so they lose
                    // duplicate ties to a key-marked column with the same member name.
                    result.Add(new ColumnMetadata(
                        columnMemberName,
                        method.ReturnType,
                        columnTitle,
                        order,
                        exportable,
                        allowSort,
                        allowGroup,
                        shouldAggregate,
                        visibleByDefault,
                        canBeHidden,
                        canBeShown,
                        false,
                        keySelectorExpression,
                        defaultAggregationFunctionClass,
                        cellGroupKeySelectorExpression,
                        sentimentCalculator,
                        cellSettingsType,
                        columnType,
                        groupCellColumnType,
                        columnWidth,
                        true,
                        cellWrapper,
                        isNullableCell,
                        format));
                }
            }

            // Keeps one column per member name, compared ordinally and so case-sensitively. A key
            // column wins, otherwise the lowest Order wins, and exact ties keep the earliest in
            // source because LINQ OrderBy is stable. The survivors are sorted by Order, then by
            // member name. Example: a property Total with order 5 and a calculated method with
            // MemberName Total and order 2, neither a key, leave only the method column.
            return result
                .GroupBy(m => m.MemberName, StringComparer.Ordinal)
                .Select(g => g
                    .OrderBy(m => m.IsKey ? 0 : 1)
                    .ThenBy(m => m.Order)
                    .First())
                .OrderBy(m => m.Order)
                .ThenBy(m => m.MemberName, StringComparer.Ordinal)
                .ToList();
        }
    }
}
