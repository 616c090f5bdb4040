/*
 * Roslyn source generator that emits grid column definitions and helper code, and optionally a
 * view model, for types marked with a columns attribute, or for host types whose metadata
 * attribute names another model type. Initialize adds the attribute source before any analysis.
 * Execute resolves attribute and framework symbols and fills shared cell-metadata and wrapper
 * dictionaries. It then walks every type declaration in every syntax tree and passes each
 * qualifying type once to GenerateForHost, which validates it and emits code. Observation
 * extension methods are emitted last, whenever a property observable type resolves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;

namespace VirtualGrid.SourceGenerators
{
    [Generator]
    public sealed partial class VirtualGridSourceGenerator : ISourceGenerator
    {
        private const string AttributeNamespace = "VirtualGrid.Common";
        /// <summary>
        /// Full metadata names used with GetTypeByMetadataName; a name that does not match a type
        /// in the compilation makes the lookup return null, and for the columns, column, calculated
        /// column and key attributes that makes Execute produce nothing.
        /// </summary>
        private const string VirtualGridColumnsAttributeName = "VirtualGrid.Common.VirtualGridColumnsAttribute";
        private const string VirtualGridMetadataAttributeName = "VirtualGrid.Common.VirtualGridMetadataAttribute";
        private const string CellAttributeName = "VirtualGrid.Common.CellAttribute";
        private const string CellMetadataAttributeName = "VirtualGrid.Common.CellMetadataAttribute";
        private const string GridColumnAttributeName = "VirtualGrid.Common.GridColumnAttribute";
        private const string GridCalculatedColumnAttributeName = "VirtualGrid.Common.GridCalculatedColumnAttribute";
        private const string KeyColumnAttributeName = "VirtualGrid.Common.KeyColumnAttribute";
        /// <summary>
        /// The backtick-1 suffix is the metadata form of a generic type with one type parameter;
        /// Execute tries this name first and falls back to the next one.
        /// </summary>
        private const string ReactivePropertyObservableName = "ReactiveUI.Binding.Reactive.Observables.PropertyObservable`1";
        private const string PropertyObservableName = "ReactiveUI.Binding.Observables.PropertyObservable`1";
        private const string GeneratedCellWrapperNamespace = "MITEVEX.ViewModels.ViewModels.DataGrid.Cells";

        public void Initialize(GeneratorInitializationContext context)
        {
            // Always add the attributes to the compilation
            context.RegisterForPostInitialization(ctx =>
            {
                // Post-initialization sources join the compilation before Execute runs, so the
                // attribute types can be resolved there by name.
                ctx.AddSource("VirtualGridAttributes.g.cs", SourceText.From(AttributeSource, Encoding.UTF8));
            });
        }

        public void Execute(GeneratorExecutionContext context)
        {
            // Resolve the attribute symbols
            var columnsAttributeSymbol = context.Compilation.GetTypeByMetadataName(VirtualGridColumnsAttributeName);
            var metadataAttributeSymbol = context.Compilation.GetTypeByMetadataName(VirtualGridMetadataAttributeName);
            var columnAttributeSymbol = context.Compilation.GetTypeByMetadataName(GridColumnAttributeName);
            var calculatedColumnAttributeSymbol = context.Compilation.GetTypeByMetadataName(GridCalculatedColumnAttributeName);
            var keyAttributeSymbol = context.Compilation.GetTypeByMetadataName(KeyColumnAttributeName);
            var cellMetadataAttributeSymbol = context.Compilation.GetTypeByMetadataName(CellMetadataAttributeName);

            // The columns, column, calculated column and key attributes are required to describe
            // any model; the metadata and cell metadata attributes are optional and checked for
            // null where used.
            if (columnsAttributeSymbol is null || columnAttributeSymbol is null ||
                calculatedColumnAttributeSymbol is null || keyAttributeSymbol is null)
            {
                return;
            }

            var customCellAttribute = context.Compilation.GetTypeByMetadataName("VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CustomCellWithSettings");
            var cellViewModelType = context.Compilation.GetTypeByMetadataName("VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellViewModel`1");
            var cellWithSettingsType = context.Compilation.GetTypeByMetadataName("VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.CellWithSettings`1");
            // Auto cells need the custom-cell type plus at least one generic cell type; for
            // example, when only CellWithSettings`1 resolves, supportsAutoCells is still true.
            var supportsAutoCells = customCellAttribute is not null && (cellViewModelType is not null || cellWithSettingsType is not null);

            // Keep track of per-model wrappers that were requested via attributes so the
            // host assembly can get concrete ViewModel types to bind against.
            var generatedWrappers = new Dictionary<string, WrapperDescriptor>(StringComparer.Ordinal);

            var standardSettingsType = context.Compilation.GetTypeByMetadataName("VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel");
            var reactivePropertyObservable = context.Compilation.GetTypeByMetadataName(ReactivePropertyObservableName)
                ?? context.Compilation.GetTypeByMetadataName(PropertyObservableName);

            // Ordinal string keys; filled by CollectCellMetadata and then handed to column
            // gathering and GenerateForHost.
            var cellMetadataMap = new Dictionary<string, AttributeData>(StringComparer.Ordinal);

            // Runs before wrapper discovery and the type loop, so both dictionaries are populated
            // before they are passed to column gathering and the emitters.
            CollectCellMetadata(context, cellMetadataAttributeSymbol, cellMetadataMap, generatedWrappers, standardSettingsType);

            var cellAttributeSymbol = context.Compilation.GetTypeByMetadataName(CellAttributeName);
            if (supportsAutoCells && cellAttributeSymbol is not null)
            {
                DiscoverAndGenerateCellWrappers(context, cellAttributeSymbol, generatedWrappers);
            }

            // A partial type split over several files yields one declaration node per part but one
            // symbol, and this set makes sure that symbol is generated only once.
            var processedModels = new HashSet<INamedTypeSymbol>(SymbolEqualityComparer.Default);

            foreach (var tree in context.Compilation.SyntaxTrees)
            {
                var model = context.Compilation.GetSemanticModel(tree);
                foreach (var candidate in tree.GetRoot(context.CancellationToken)
                    .DescendantNodes()
                    .OfType<TypeDeclarationSyntax>())
                {
                    // Cheap syntactic filter that skips declarations with no attributes before
                    // asking the semantic model. Attributes on another part of a partial type are
                    // still seen when that part is visited.
                    if (candidate.AttributeLists.Count == 0)
                    {
                        continue;
                    }

                    if (model.GetDeclaredSymbol(candidate, context.CancellationToken) is not INamedTypeSymbol modelSymbol)
                    {
                        continue;
                    }

                    // The columns attribute takes precedence: a type carrying both attributes is
                    // handled only as a columns model.
                    var virtualGridColumnsAttribute = GetAttribute(modelSymbol, columnsAttributeSymbol);
                    if (virtualGridColumnsAttribute is not null)
                    {
                        if (!processedModels.Add(modelSymbol))
                        {
                            continue;
                        }

                        var columns = GetColumnMembers(context, modelSymbol, columnAttributeSymbol,
                            calculatedColumnAttributeSymbol, keyAttributeSymbol, cellAttributeSymbol,
                            cellMetadataMap, generatedWrappers);
                        // false is the fallback passed in, used when the attribute does not set
                        // GenerateViewModel.
                        var generateViewModel = GetNamedArgument(virtualGridColumnsAttribute, "GenerateViewModel", false);

                        GenerateForHost(context, modelSymbol, modelSymbol, columns, generateViewModel,
                            reactivePropertyObservable, supportsAutoCells, generatedWrappers,
                            columnAttributeSymbol, cellAttributeSymbol, cellMetadataMap);
                    }
                    else if (metadataAttributeSymbol is not null)
                    {
                        var metadataAttribute = GetAttribute(modelSymbol, metadataAttributeSymbol);
                        if (metadataAttribute is null)
                        {
                            continue;
                        }

                        if (!processedModels.Add(modelSymbol))
                        {
                            continue;
                        }

                        // The first constructor argument must resolve to a named type. Otherwise
                        // the host is skipped silently, and because it is already in
                        // processedModels, its other partial parts are not retried.
                        if (metadataAttribute.ConstructorArguments.Length == 0 ||
                            metadataAttribute.ConstructorArguments[0].Value is not INamedTypeSymbol metadataType)
                        {
                            continue;
                        }

                        var columns = GetMetadataColumnMembers(context, modelSymbol, metadataType, columnAttributeSymbol,
                            calculatedColumnAttributeSymbol, keyAttributeSymbol, cellAttributeSymbol,
                            cellMetadataMap, generatedWrappers);

                        var generateViewModel = GetNamedArgument(metadataAttribute, "GenerateViewModel", false);

                        // Here the metadata type acts as the model, supplying the view model name
                        // and model namespace, while the annotated type is the host that receives
                        // generated code and diagnostics.
                        GenerateForHost(context, metadataType, modelSymbol, columns, generateViewModel,
                            reactivePropertyObservable, supportsAutoCells, generatedWrappers,
                            columnAttributeSymbol, cellAttributeSymbol, cellMetadataMap);
                    }
                }
            }

            if (reactivePropertyObservable is not null)
            {
                // Runs once per Execute after the loop, whether or not any model was found.
                EmitReactiveObservationExtensions(context, reactivePropertyObservable);
            }
        }

        /// <summary>
        /// Validates one host and emits its code in a fixed order. The steps are: partial check,
        /// name derivation, wrapper registration, column merge, column and key checks, cell
        /// support, columns, helper and, if requested, the view model. Any failed check reports a
        /// diagnostic and emits nothing for that host.
        /// </summary>
        private static void GenerateForHost(
            GeneratorExecutionContext context,
            INamedTypeSymbol modelSymbol,
            INamedTypeSymbol hostSymbol,
            IReadOnlyList<ColumnMetadata> members,
            bool generateViewModel,
            INamedTypeSymbol? propertyObservableType,
            bool supportsAutoCells,
            Dictionary<string, WrapperDescriptor> generatedWrappers,
            INamedTypeSymbol? gridColumnAttributeSymbol,
            INamedTypeSymbol? cellAttributeSymbol,
            Dictionary<string, AttributeData> cellMetadataMap)
        {
            // Generated members are added to the host as further partial declarations, so a
            // non-partial host cannot take them and is rejected with a diagnostic.
            if (!IsPartial(hostSymbol))
            {
                context.ReportDiagnostic(Diagnostic.Create(
                    Diagnostics.ClassMustBePartial,
                    hostSymbol.Locations.FirstOrDefault(),
                    hostSymbol.Name));
                return;
            }

            // Empty for the global namespace; the model namespace, by contrast, becomes null in
            // that case.
            var ns = hostSymbol.ContainingNamespace.IsGlobalNamespace ? string.Empty : hostSymbol.ContainingNamespace.ToDisplayString();
            var modelNamespace = modelSymbol.ContainingNamespace;
            var modelNamespaceDisplay = modelNamespace is not null && !modelNamespace.IsGlobalNamespace
                ? modelNamespace.ToDisplayString()
                : null;

            var viewModelSimpleName = modelSymbol.Name + "ViewModel";
            var hostClassName = hostSymbol.Name;
            // The name comes from the model, but the namespace comes from the host. For example,
            // host namespace Shop with model Order gives "global::Shop.OrderViewModel", and a host
            // in the global namespace gives "global::OrderViewModel".
            var defaultViewModelTypeName = "global::" + (string.IsNullOrEmpty(ns) ? string.Empty : ns + ".") + viewModelSimpleName;

            if (supportsAutoCells)
            {
                EnsureAutoCellWrapper(context, generatedWrappers, hostClassName, defaultViewModelTypeName);
            }

            // Extension columns are looked up through the host namespace and view model name and
            // appended after the model's own columns, so the model's columns come first in the
            // list.
            var columns = members
                .Concat(GetViewModelExtensionColumns(context, ns, viewModelSimpleName, gridColumnAttributeSymbol,
                    cellAttributeSymbol, cellMetadataMap, generatedWrappers))
                .ToList();

            // Zero columns, counting both model and extension columns, is reported as an error and
            // stops generation for this host.
            if (columns.Count == 0)
            {
                context.ReportDiagnostic(Diagnostic.Create(
                    Diagnostics.NoGridColumns,
                    hostSymbol.Locations.FirstOrDefault(),
                    hostSymbol.Name));
                return;
            }

            // Only the first key column is used; because model columns precede extension columns,
            // a key on the model wins over one from the view model.
            var keyColumn = columns.FirstOrDefault(m => m.IsKey);
            if (keyColumn is null)
            {
                context.ReportDiagnostic(Diagnostic.Create(
                    Diagnostics.MissingKeyColumn,
                    hostSymbol.Locations.FirstOrDefault(),
                    hostSymbol.Name));
                return;
            }

            if (supportsAutoCells)
            {
                // Runs before EmitColumns and EmitHelper, with the same merged column list and
                // wrapper dictionary passed to each.
                EmitCellWithSettingsSupport(context, hostSymbol, columns, generatedWrappers);
            }
            EmitColumns(context, hostSymbol, modelSymbol, keyColumn, columns, generatedWrappers, defaultViewModelTypeName,
                modelNamespaceDisplay);
            EmitHelper(context, hostSymbol, modelSymbol, keyColumn, columns, generatedWrappers, defaultViewModelTypeName,
                modelNamespaceDisplay);
            if (generateViewModel)
            {
                // The view model is emitted only when the attribute's GenerateViewModel argument
                // is true.
                EmitViewModel(context, hostSymbol, modelSymbol, keyColumn, columns, viewModelSimpleName,
                    modelNamespaceDisplay, propertyObservableType);
            }
        }
    }
}
