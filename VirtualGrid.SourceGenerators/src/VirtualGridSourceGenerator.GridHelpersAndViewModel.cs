using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using System.Text;
using System.Linq;

namespace VirtualGrid.SourceGenerators;

public sealed partial class VirtualGridSourceGenerator : ISourceGenerator
{
    static IReadOnlyList<ColumnMetadata> GetViewModelExtensionColumns(
        GeneratorExecutionContext context,
        string namespaceName,
        string viewModelName,
        INamedTypeSymbol gridColumnAttributeSymbol,
        INamedTypeSymbol cellAttributeSymbol,
        Dictionary<string, AttributeData> cellMetadataOverrides,
        Dictionary<string, WrapperDescriptor> generatedWrappers)
    {
        var metadataName = string.IsNullOrWhiteSpace(namespaceName)
            ? viewModelName
            : namespaceName + "." + viewModelName;

        var viewModelSymbol = context.Compilation.GetTypeByMetadataName(metadataName);
        if (viewModelSymbol is null)
        {
            return Array.Empty<ColumnMetadata>();
        }

        var extensionColumns = new List<ColumnMetadata>();
        var fallbackOrderSeed = 0;

        foreach (var property in OrderByLocation(viewModelSymbol.GetMembers().OfType<IPropertySymbol>()))
        {
            if (property.IsStatic)
            {
                continue;
            }

            var columnAttribute = property.GetAttributes()
                .FirstOrDefault(a => SymbolEqualityComparer.Default.Equals(a.AttributeClass, gridColumnAttributeSymbol));
            if (columnAttribute is null)
            {
                continue;
            }

            var columnLabel = GetConstructorArgument<string>(columnAttribute, 0) ?? property.Name;
            var order = GetOrder(columnAttribute, ref fallbackOrderSeed);
            var allowSort = GetNamedArgument<bool>(columnAttribute, "AllowSort", true);
            var allowGroup = GetNamedArgument<bool>(columnAttribute, "AllowGroup", false);
            var exportable = GetNamedArgument<bool>(columnAttribute, "Exportable", false);
            var hasExplicitAggregate = TryGetNamedArgument<bool>(columnAttribute, "Aggregate", out var aggregateFromAttribute);
            var aggregate = aggregateFromAttribute;
            if (!hasExplicitAggregate && ShouldEnableDefaultAggregation(property.Type))
            {
                aggregate = true;
            }

            var visibleByDefault = GetNamedArgument<bool>(columnAttribute, "VisibleByDefault", true);
            int? format = TryGetNamedArgument<int>(columnAttribute, "Format", out var formatOut) ? formatOut : (int?)null;
            var cellSettingsType = GetNamedArgument<INamedTypeSymbol>(columnAttribute, "CellSettingsType", null);
            var columnType = GetNamedArgument<INamedTypeSymbol>(columnAttribute, "ColumnType", null);
            var groupCellColumnType = GetNamedArgument<INamedTypeSymbol>(columnAttribute, "GroupCellColumnType", null);
            var columnWidth = GetNamedArgument<string>(columnAttribute, "ColumnWidth", null);
            var canBeHidden = GetNamedArgument<bool>(columnAttribute, "CanBeHidden", true);
            var canBeShown = GetNamedArgument<bool>(columnAttribute, "CanBeShown", true);

            var sentimentCalculator = TryGetSentimentCalculator(
                columnAttribute,
                viewModelSymbol,
                property.Type);

            WrapperDescriptor? wrapperDescriptor = null;
            if (cellAttributeSymbol is not null && property.Type is INamedTypeSymbol propertyType)
            {
                var cellAttribute = GetCellAttribute(propertyType, cellAttributeSymbol, cellMetadataOverrides);
                if (cellAttribute is not null)
                {
                    var nonNullableType = GetNonNullableType(propertyType);
                    var wrapperTypeKey = (nonNullableType ?? propertyType).ToDisplayString(FullyQualifiedFormat);
                    if (cellSettingsType is null)
                    {
                        var cellSettingsOverride = GetNamedArgument<INamedTypeSymbol>(cellAttribute, "Settings", null);
                        if (cellSettingsOverride is not null)
                        {
                            cellSettingsType = cellSettingsOverride;
                        }
                    }

                    if (cellSettingsType is null
                        && TryGetWrapperDescriptor(generatedWrappers, wrapperTypeKey, null, out wrapperDescriptor)
                        && GetNamedArgument<INamedTypeSymbol>(cellAttribute, "Settings", null) is { } inferredSettingsType)
                    {
                        cellSettingsType = inferredSettingsType;
                    }

                    if (sentimentCalculator is null)
                    {
                        sentimentCalculator = TryGetSentimentCalculator(
                            cellAttribute,
                            viewModelSymbol,
                            property.Type);
                    }
                }
            }
            var propertyTypeDisplay = property.Type.ToDisplayString(FullyQualifiedFormat);
            var fallbackValue = $"static _ => default({propertyTypeDisplay})!";
            if (IsNonNullableEnum(property.Type))
            {
                ReportNonNullableEnumWarning(context, property);
            }

            if (IsNonNullableBoolean(property.Type))
            {
                ReportNonNullableBooleanWarning(context, property);
            }

            extensionColumns.Add(new ColumnMetadata(
                property.Name,
                property.Type,
                columnLabel,
                order,
                exportable,
                allowSort,
                allowGroup,
                aggregate,
                visibleByDefault,
                canBeHidden,
                canBeShown,
                false,
                fallbackValue,
                null,
                null,
                sentimentCalculator,
                cellSettingsType,
                columnType,
                groupCellColumnType,
                columnWidth,
                false,
                wrapperDescriptor,
                true,
                format));
        }

        return extensionColumns;
    }

    static void EmitHelper(
        GeneratorExecutionContext context,
        INamedTypeSymbol hostSymbol,
        INamedTypeSymbol modelSymbol,
        ColumnMetadata keyColumn,
        IReadOnlyList<ColumnMetadata> columns,
        Dictionary<string, WrapperDescriptor> generatedWrappers,
        string viewModelFullyQualifiedName,
        string modelNamespace)
    {
        var namespaceName = hostSymbol.ContainingNamespace.IsGlobalNamespace ? string.Empty : hostSymbol.ContainingNamespace.ToDisplayString();
        var modelTypeName = modelSymbol.Name;
        var hostTypeName = hostSymbol.Name;
        var keyTypeName = keyColumn.TypeSymbol.ToDisplayString(FullyQualifiedFormat);

        var builder = new StringBuilder();
        builder.AppendLine("// <auto-generated/>");
        builder.AppendLine("#nullable enable");
        builder.AppendLine("using System;");
        builder.AppendLine("using System.Collections.Generic;");
        builder.AppendLine("using System.Reactive.Concurrency;");
        builder.AppendLine("using ReactiveUI;");
        builder.AppendLine("using DynamicData;");
        builder.AppendLine("using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;");
        AppendModelNamespaceUsing(builder, modelNamespace, namespaceName);
        builder.AppendLine();
        if (!string.IsNullOrEmpty(namespaceName))
        {
            builder.Append("namespace ").Append(namespaceName).AppendLine(";");
            builder.AppendLine();
        }
        AppendPartialTypeDeclaration(builder, hostSymbol);
        builder.AppendLine();
builder.AppendLine("{");
builder.AppendLine("    /// <summary>");
builder.AppendLine("    /// Create default row collection options for the grid.");
builder.AppendLine("    /// </summary>");
builder.Append("    public static global::VirtualGrid.Common.VirtualizingRowCollectionOptions<")
       .Append(modelTypeName)
       .Append(", ")
       .Append(keyTypeName)
       .Append(", ")
       .Append(viewModelFullyQualifiedName)
       .Append('>')
       .Append(" CreateDefaultRowCollectionOptions(")
       .Append("IScheduler? notificationScheduler = null, ")
       .Append("global::System.Windows.Input.ICommand? toggleGroupCommand = null, ")
       .Append("Action<")
       .Append(viewModelFullyQualifiedName)
       .Append(">? configureRow = null, ")
       .Append("int pageSize = global::VirtualGrid.Avalonia.ViewModels.DataGridDefaults.PageSize, ")
       .Append("int maxTrackedPages = global::VirtualGrid.Avalonia.ViewModels.DataGridDefaults.MaxTrackedPages")
       .AppendLine(")")
       .AppendLine("    {")
       .Append("        var options = new global::VirtualGrid.Common.VirtualizingRowCollectionOptions<")
       .Append(modelTypeName)
       .Append(", ")
       .Append(keyTypeName)
       .Append(", ")
       .Append(viewModelFullyQualifiedName)
       .AppendLine(">")
       .AppendLine("        {")
       .AppendLine("            PageSize = pageSize,")
       .AppendLine("            MaxTrackedPages = maxTrackedPages,")
       .AppendLine("            NotificationScheduler = notificationScheduler ?? global::VirtualGrid.Avalonia.ViewModels.DataGridDefaults.NotificationScheduler ?? Scheduler.Immediate,")
       .AppendLine("            RowViewModelFactory = projection => CreateRowViewModel(toggleGroupCommand, configureRow)")
       .AppendLine("        };")
       .AppendLine("        return options;")
       .AppendLine("    }")
       .AppendLine()
       .AppendLine("    /// <summary>Convenience property that returns a new default options instance.</summary>")
       .Append("    public static global::VirtualGrid.Common.VirtualizingRowCollectionOptions<")
       .Append(modelTypeName)
       .Append(", ")
       .Append(keyTypeName)
       .Append(", ")
       .Append(viewModelFullyQualifiedName)
       .Append('>')
       .Append(" DefaultRowCollectionOptions => CreateDefaultRowCollectionOptions();")
       .AppendLine()
       .AppendLine()
       .AppendLine("    /// <summary>");
builder.AppendLine("    /// Creates a new VirtualGrid instance for the Position model using generated metadata.");
builder.AppendLine("    /// </summary>");
builder.Append("    public static global::VirtualGrid.Common.VirtualGrid<")
       .Append(modelTypeName)
       .Append(", ")
       .Append(keyTypeName)
       .Append(", ")
       .Append(viewModelFullyQualifiedName)
       .Append("> CreateGrid(")
       .Append("global::DynamicData.ISourceCache<")
       .Append(modelTypeName)
       .Append(", ")
       .Append(keyTypeName)
       .Append("> sourceCache, ")
       .Append("global::VirtualGrid.Common.VirtualizingRowCollectionOptions<")
       .Append(modelTypeName)
       .Append(", ")
       .Append(keyTypeName)
       .Append(", ")
       .Append(viewModelFullyQualifiedName)
       .Append(">? options = null, ")
       .Append("IScheduler? projectionScheduler = null, ")
       .Append("global::System.Windows.Input.ICommand? toggleGroupCommand = null, ")
       .Append("Action<")
       .Append(viewModelFullyQualifiedName)
       .Append(">? configureRow = null, ")
       .Append("Func<")
       .Append(keyTypeName)
       .Append(", string>? keyStringSelector = null, ")
       .Append("IEqualityComparer<")
       .Append(keyTypeName)
       .Append(">? keyComparer = null")
       .AppendLine(")")
       .AppendLine("    {")
       .AppendLine("        if (sourceCache is null) throw new ArgumentNullException(nameof(sourceCache));")
       .AppendLine()
       .AppendLine("        var actualOptions = options ?? CreateDefaultRowCollectionOptions(")
       .AppendLine("            toggleGroupCommand: toggleGroupCommand,")
       .AppendLine("            configureRow: configureRow);")
       .AppendLine()
       .AppendLine("        if (options is not null && (toggleGroupCommand is not null || configureRow is not null))")
       .AppendLine("        {")
       .Append("            actualOptions = new global::VirtualGrid.Common.VirtualizingRowCollectionOptions<")
       .Append(modelTypeName)
       .Append(", ")
       .Append(keyTypeName)
       .Append(", ")
       .Append(viewModelFullyQualifiedName)
       .AppendLine(">")
       .AppendLine("            {")
       .AppendLine("                PageSize = options.PageSize,")
       .AppendLine("                FocusPageRadius = options.FocusPageRadius,")
       .AppendLine("                MaxConcurrentPageLoads = options.MaxConcurrentPageLoads,")
       .AppendLine("                MaxTrackedPages = options.MaxTrackedPages,")
       .AppendLine("                DiagnosticsSink = options.DiagnosticsSink,")
       .AppendLine("                NotificationScheduler = options.NotificationScheduler,")
       .AppendLine("                PlaceholderFactory = options.PlaceholderFactory,")
       .AppendLine("                PageHydrator = options.PageHydrator,")
       .AppendLine("                TraceSink = options.TraceSink,")
       .AppendLine("                RowViewModelFactory = projection =>")
       .AppendLine("                {")
       .AppendLine("                    var rowViewModel = options.RowViewModelFactory(projection);")
       .AppendLine("                    if (toggleGroupCommand is not null && rowViewModel.ToggleGroupCommand is null)")
       .AppendLine("                        rowViewModel.ToggleGroupCommand = toggleGroupCommand;")
       .AppendLine("                    configureRow?.Invoke(rowViewModel);")
       .AppendLine("                    return rowViewModel;")
       .AppendLine("                }")
       .AppendLine("            };")
       .AppendLine("        }")
       .AppendLine()
       .Append("        var grid = new global::VirtualGrid.Common.VirtualGrid<")
       .Append(modelTypeName)
       .Append(", ")
       .Append(keyTypeName)
       .Append(", ")
       .Append(viewModelFullyQualifiedName)
       .AppendLine(">(")
       .AppendLine("            sourceCache,")
       .AppendLine("            static item => item." + keyColumn.MemberName + ",")
       .AppendLine("            projectionScheduler,")
       .AppendLine("            actualOptions,")
       .AppendLine("            keyStringSelector,")
       .AppendLine("            keyComparer);")
       .AppendLine()
       .AppendLine("        grid.SetDisplayColumns(Columns.All);");

builder.AppendLine("        return grid;");
builder.AppendLine("    }");
builder.AppendLine();
builder.AppendLine("    /// <summary>");
builder.AppendLine("    /// Creates a DataGridViewModel instance configured with a VirtualGrid using generated metadata.");
builder.AppendLine("    /// </summary>");
builder.Append("    public static global::VirtualGrid.Avalonia.ViewModels.DataGridViewModel<")
       .Append(modelTypeName)
       .Append(", ")
       .Append(keyTypeName)
       .Append(", ")
       .Append(viewModelFullyQualifiedName)
       .Append("> CreateDataGrid(")
       .Append("global::DynamicData.ISourceCache<")
       .Append(modelTypeName)
       .Append(", ")
       .Append(keyTypeName)
       .Append("> sourceCache, ")
       .Append("global::VirtualGrid.Common.VirtualizingRowCollectionOptions<")
       .Append(modelTypeName)
       .Append(", ")
       .Append(keyTypeName)
       .Append(", ")
       .Append(viewModelFullyQualifiedName)
       .Append(">? options = null, ")
       .Append("IScheduler? projectionScheduler = null, ")
       .Append("Action<")
       .Append(viewModelFullyQualifiedName)
       .Append(">? configureRow = null, ")
       .Append("Func<")
       .Append(keyTypeName)
       .Append(", string>? keyStringSelector = null, ")
       .Append("IEqualityComparer<")
       .Append(keyTypeName)
       .Append(">? keyComparer = null")
       .AppendLine(")")
       .AppendLine("    {")
       .AppendLine("        if (sourceCache is null) throw new ArgumentNullException(nameof(sourceCache));")
       .AppendLine("        var viewModel = CreateDataGrid();")
       .AppendLine("        viewModel.GridFactory = (cache, toggleCommand, factoryOptions, factoryScheduler, factoryKeySelector, factoryComparer) => CreateGrid(")
       .AppendLine("            cache,")
       .AppendLine("            options ?? factoryOptions,")
       .AppendLine("            projectionScheduler ?? factoryScheduler,")
       .AppendLine("            toggleCommand,")
       .AppendLine("            configureRow: viewModel.RowConfigurator,")
       .AppendLine("            keyStringSelector ?? factoryKeySelector,")
       .AppendLine("            keyComparer ?? factoryComparer);")
       .AppendLine("        viewModel.SetRowConfigurator(configureRow);")
       .AppendLine("        viewModel.WithColumns(Columns.All, Columns.Visible);")
       .AppendLine("        viewModel.Connect(sourceCache);")
       .AppendLine("        return viewModel;")
       .AppendLine("    }");
builder.AppendLine();
builder.AppendLine("    /// <summary>");
builder.AppendLine("    /// Creates an unbound DataGridViewModel instance; call Connect to attach a source.");
builder.AppendLine("    /// </summary>");
builder.Append("    public static global::VirtualGrid.Avalonia.ViewModels.DataGridViewModel<")
       .Append(modelTypeName)
       .Append(", ")
       .Append(keyTypeName)
       .Append(", ")
       .Append(viewModelFullyQualifiedName)
       .Append("> CreateDataGrid()")
       .AppendLine()
       .AppendLine("    {")
       .AppendLine("        var viewModel = new global::VirtualGrid.Avalonia.ViewModels.DataGridViewModel<" + modelTypeName + ", " + keyTypeName + ", " + viewModelFullyQualifiedName + ">();")
       .AppendLine("        viewModel.DefaultAllColumns = Columns.All;")
       .AppendLine("        viewModel.DefaultVisibleColumns = Columns.Visible;")
       .AppendLine("        viewModel.GridFactory = (cache, toggleCommand, options, projectionScheduler, keyStringSelector, keyComparer) => CreateGrid(")
       .AppendLine("            cache,")
       .AppendLine("            options,")
       .AppendLine("            projectionScheduler,")
       .AppendLine("            toggleCommand,")
       .AppendLine("            configureRow: viewModel.RowConfigurator,")
       .AppendLine("            keyStringSelector,")
       .AppendLine("            keyComparer);")
       .AppendLine("        return viewModel;")
       .AppendLine("    }");
builder.AppendLine();
builder.AppendLine("    /// <summary>");
builder.AppendLine("    /// Creates a DataGridViewModel instance using global defaults and an optional row configurator.");
builder.AppendLine("    /// </summary>");
builder.Append("    public static global::VirtualGrid.Avalonia.ViewModels.DataGridViewModel<")
       .Append(modelTypeName)
       .Append(", ")
       .Append(keyTypeName)
       .Append(", ")
       .Append(viewModelFullyQualifiedName)
       .Append("> CreateDataGrid(")
       .Append("global::DynamicData.ISourceCache<")
       .Append(modelTypeName)
       .Append(", ")
       .Append(keyTypeName)
       .Append("> sourceCache, ")
       .Append("Action<")
       .Append(viewModelFullyQualifiedName)
       .Append(">? configureRow")
       .AppendLine(")")
       .AppendLine("    {")
       .AppendLine("        var options = CreateDefaultRowCollectionOptions(")
       .AppendLine("            notificationScheduler: global::VirtualGrid.Avalonia.ViewModels.DataGridDefaults.NotificationScheduler,")
       .AppendLine("            pageSize: global::VirtualGrid.Avalonia.ViewModels.DataGridDefaults.PageSize,")
       .AppendLine("            maxTrackedPages: global::VirtualGrid.Avalonia.ViewModels.DataGridDefaults.MaxTrackedPages,")
       .AppendLine("            configureRow: configureRow);")
       .AppendLine("        return CreateDataGrid(sourceCache, options, projectionScheduler: RxApp.MainThreadScheduler, configureRow: configureRow);")
       .AppendLine("    }");
builder.AppendLine();
builder.AppendLine("    /// <summary>");
builder.AppendLine("    /// Helper to create a PositionViewModel instance with optional configuration.");
builder.AppendLine("    /// </summary>");
builder.Append("    public static ")
       .Append(viewModelFullyQualifiedName)
       .AppendLine(" CreateRowViewModel(")
       .AppendLine("        global::System.Windows.Input.ICommand? toggleGroupCommand = null,")
       .Append("        Action<")
       .Append(viewModelFullyQualifiedName)
       .AppendLine(">? configureRow = null)")
       .AppendLine("    {")
       .Append("        var row = new ")
       .Append(viewModelFullyQualifiedName)
       .AppendLine()
       .AppendLine("        {")
       .AppendLine("            ToggleGroupCommand = toggleGroupCommand")
       .AppendLine("        };")
       .AppendLine("        configureRow?.Invoke(row);")
       .AppendLine("        return row;")
       .AppendLine("    }");
builder.AppendLine("}");
builder.AppendLine();
context.AddSource($"{hostTypeName}.GridHelpers.g.cs", SourceText.From(builder.ToString(), Encoding.UTF8));
}

    static void EmitViewModel(
        GeneratorExecutionContext context,
        INamedTypeSymbol hostSymbol,
        INamedTypeSymbol modelSymbol,
        ColumnMetadata keyColumn,
        IReadOnlyList<ColumnMetadata> columns,
        string viewModelName,
        string modelNamespace,
        INamedTypeSymbol? propertyObservableType)
    {
        var namespaceName = hostSymbol.ContainingNamespace.IsGlobalNamespace ? string.Empty : hostSymbol.ContainingNamespace.ToDisplayString();
        var viewModelFullName = string.IsNullOrEmpty(namespaceName) ? viewModelName : namespaceName + "." + viewModelName;
        var modelTypeName = modelSymbol.Name;
        var hostTypeName = hostSymbol.ToDisplayString(FullyQualifiedFormat);
        var keyTypeName = keyColumn.TypeSymbol.ToDisplayString(FullyQualifiedFormat);
        var generatedViewModelSymbol = context.Compilation.GetTypeByMetadataName(viewModelFullName);
        var viewModelColumns = columns.Where(static c => !c.ProvidedByViewModel).ToList();

        var baseBuilder = new StringBuilder();
        baseBuilder.AppendLine("// <auto-generated/>");
        baseBuilder.AppendLine("#nullable enable");
        baseBuilder.AppendLine("using System;");
        AppendModelNamespaceUsing(baseBuilder, modelNamespace, namespaceName);
        baseBuilder.AppendLine();
        if (!string.IsNullOrEmpty(namespaceName))
        {
            baseBuilder.Append("namespace ").Append(namespaceName).AppendLine(";");
            baseBuilder.AppendLine();
        }
        baseBuilder.Append("public sealed partial class ")
            .Append(viewModelName)
            .Append(" : global::VirtualGrid.Common.VirtualizedRowViewModel<")
            .Append(modelTypeName)
            .Append(", ")
            .Append(keyTypeName)
            .AppendLine(">");
        baseBuilder.AppendLine("{");
        baseBuilder.AppendLine("}");

        context.AddSource($"{viewModelName}.Base.g.cs", SourceText.From(baseBuilder.ToString(), Encoding.UTF8));

        var builder = new StringBuilder();
        builder.AppendLine("// <auto-generated/>");
        builder.AppendLine("#nullable enable");
        builder.AppendLine("using System;");
        AppendModelNamespaceUsing(builder, modelNamespace, namespaceName);
        builder.AppendLine();
        if (!string.IsNullOrEmpty(namespaceName))
        {
            builder.Append("namespace ").Append(namespaceName).AppendLine(";");
            builder.AppendLine();
        }
        builder.Append("public sealed partial class ").Append(viewModelName).AppendLine();
        builder.AppendLine("{");

        if (viewModelColumns.Count > 0)
        {
            builder.AppendLine();
            foreach (var column in viewModelColumns)
            {
                var valueType = column.TypeSymbol.ToDisplayString(FullyQualifiedFormat);
                builder.Append("    private static readonly global::VirtualGrid.Common.DisplayColumn<")
                    .Append(modelTypeName)
                    .Append(", ")
                    .Append(keyTypeName)
                    .Append(", ")
                    .Append(valueType)
                    .Append("> ")
                    .Append("__")
                    .Append(column.MemberName)
                    .Append("Column = ")
                    .Append(hostTypeName)
                    .Append(".Columns.")
                    .Append(column.MemberName)
                    .AppendLine(";");
            }
        }

        builder.AppendLine();

        foreach (var column in columns)
        {
            if (column.ProvidedByViewModel)
            {
                continue;
            }

            var propertyType = column.TypeSymbol.ToDisplayString(FullyQualifiedFormat);
            builder.Append("    public ").Append(propertyType).Append(' ').Append(column.MemberName).Append(" { get; private set; }").AppendLine();
        }

        if (propertyObservableType is not null)
        {
            var viewModelTypeDisplay = $"global::{viewModelFullName}";
            builder.AppendLine();

            foreach (var column in columns)
            {
                if (column.ProvidedByViewModel)
                {
                    continue;
                }

                var observeMethodName = "Observe" + column.MemberName;
                if (generatedViewModelSymbol is not null
                    && generatedViewModelSymbol.GetMembers(observeMethodName).Length > 0)
                {
                    continue;
                }

                var propertyTypeDisplay = column.TypeSymbol.ToDisplayString(FullyQualifiedFormat);
                var observableTypeDisplay = propertyObservableType
                    .Construct(column.TypeSymbol)
                    .ToDisplayString(FullyQualifiedFormat);

                builder.Append("    public global::System.IObservable<").Append(propertyTypeDisplay).Append("> ")
                    .Append(observeMethodName)
                    .AppendLine("()")
                    .Append("        => new ")
                    .Append(observableTypeDisplay)
                    .AppendLine("(")
                    .AppendLine("            this,")
                    .Append("            nameof(")
                    .Append(column.MemberName)
                    .AppendLine("),")
                    .Append("            static source => ((")
                    .Append(viewModelTypeDisplay)
                    .Append(")source).")
                    .Append(column.MemberName)
                    .AppendLine(",")
                    .AppendLine("            distinctUntilChanged: true);");
            }

        }

        builder.AppendLine();
        builder.Append("    protected override void ApplyPresentationCore(global::VirtualGrid.Common.RowPresentation<")
            .Append(modelTypeName)
            .Append(", ")
            .Append(keyTypeName)
            .Append("> projection, bool replacedInstance)")
            .AppendLine();
        builder.AppendLine("    {");
        builder.AppendLine("        base.ApplyPresentationCore(projection, replacedInstance);");

        if (viewModelColumns.Count > 0)
        {
            builder.AppendLine();
            foreach (var column in viewModelColumns)
            {
                builder.Append("        ")
                    .Append(column.MemberName)
                    .Append(" = projection.GetProjectedValue(__")
                    .Append(column.MemberName)
                    .Append("Column);")
                    .AppendLine();
            }
        }

        builder.AppendLine();
        builder.AppendLine("        ApplyPresentationCorePartial(projection, replacedInstance);");
        builder.AppendLine("    }");
        builder.AppendLine();
        builder.Append("    partial void ApplyPresentationCorePartial(global::VirtualGrid.Common.RowPresentation<")
            .Append(modelTypeName)
            .Append(", ")
            .Append(keyTypeName)
            .Append("> projection, bool replacedInstance);")
            .AppendLine();
        builder.AppendLine("}");

        context.AddSource($"{viewModelName}.g.cs", SourceText.From(builder.ToString(), Encoding.UTF8));

        EmitObservablePropertyDecorations(context, namespaceName, viewModelName);
    }

    static void EmitReactiveObservationExtensions(
        GeneratorExecutionContext context,
        INamedTypeSymbol propertyObservableType)
    {
        var dataGridViewModelSymbol = context.Compilation.GetTypeByMetadataName(
            "VirtualGrid.Avalonia.ViewModels.DataGridViewModel`3");
        if (dataGridViewModelSymbol is null)
        {
            return;
        }

        var integerType = context.Compilation.GetSpecialType(SpecialType.System_Int32);
        var observableTypeDisplay = propertyObservableType
            .Construct(integerType)
            .ToDisplayString(FullyQualifiedFormat);

        var source = new StringBuilder();
        source.AppendLine("// <auto-generated/>");
        source.AppendLine("#nullable enable");
        source.AppendLine();
        source.AppendLine("namespace VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;");
        source.AppendLine();
        source.AppendLine("public static class VirtualGridGeneratedReactiveObservationExtensions");
        source.AppendLine("{");
        source.AppendLine("    public static global::System.IObservable<int> ObserveLeafCount<TModel, TKey, TRowViewModel>(");
        source.AppendLine("        this global::VirtualGrid.Avalonia.ViewModels.DataGridViewModel<TModel, TKey, TRowViewModel> source)");
        source.AppendLine("        where TModel : class");
        source.AppendLine("        where TKey : notnull");
        source.AppendLine("        where TRowViewModel : global::VirtualGrid.Common.VirtualizedRowViewModel<TModel, TKey>");
        source.AppendLine("    {");
        source.AppendLine("        global::System.ArgumentNullException.ThrowIfNull(source);");
        source.Append("        return new ").Append(observableTypeDisplay).AppendLine("(");
        source.AppendLine("            source,");
        source.AppendLine("            nameof(source.LeafCount),");
        source.AppendLine("            static candidate => ((global::VirtualGrid.Avalonia.ViewModels.DataGridViewModel<TModel, TKey, TRowViewModel>)candidate).LeafCount,");
        source.AppendLine("            distinctUntilChanged: true);");
        source.AppendLine("    }");
        source.AppendLine("}");

        context.AddSource("VirtualGrid.ReactiveObservationExtensions.g.cs", SourceText.From(source.ToString(), Encoding.UTF8));
    }

    static void AppendModelNamespaceUsing(StringBuilder builder, string modelNamespace, string hostNamespace)
    {
        if (string.IsNullOrWhiteSpace(modelNamespace))
        {
            return;
        }

        if (string.Equals(modelNamespace, hostNamespace, StringComparison.Ordinal))
        {
            return;
        }

        builder.Append("using global::").Append(modelNamespace).AppendLine(";");
    }
}
