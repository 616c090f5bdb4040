/*
 * Runs VirtualGridSourceGenerator over C# text held in memory and checks what it produces.
 * RunGenerator compiles each host text together with ConsumerSurface, which declares as plain
 * source the VirtualGrid members the generated code calls. It then runs the generator and returns
 * the resulting compilation with all diagnostics. Tests either inspect those diagnostics and
 * generated file names, or emit the compilation through Load and probe it with reflection and
 * dynamic calls. OrderGrid is the base host, and the other tests derive variants from it by string
 * editing.
 */
using System.Reactive.Concurrency;
using System.Reflection;
using DynamicData;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace VirtualGrid.SourceGenerators.Tests;

/// <summary>
/// Runs the 004 generator on a grid metadata host written the way 008's hosts are, and compiles
/// its output with the VirtualGrid types that output names.
/// </summary>
public class VirtualGridSourceGeneratorTests
{
    // The members of VirtualGrid.Common (002) and VirtualGrid.Avalonia.ViewModels (015) that the
    // generated code uses, with the signatures those parts give them.
    private const string ConsumerSurface = """
        #nullable enable
        using System;
        using System.Collections.Generic;
        using System.Reactive.Concurrency;
        using System.Windows.Input;
        using DynamicData;

        namespace VirtualGrid.Common
        {
            public interface IRowViewModel { }

            public static class AggregationHelpers
            {
                public static TValue Aggregate<TValue>(IEnumerable<TValue> values) => default!;
            }

            public abstract class DisplayColumn<T, TKey> where T : class
            {
                public int ColumnIndex { get; set; } = -1;
                public bool CanBeHidden { get; set; } = true;
                public bool CanBeShown { get; set; } = true;
                public string ColumnHeader { get; init; } = "";
                public string MemberPath { get; init; } = "";
                public string BindingMember { get; init; } = "";
                public bool AllowGroupBy { get; init; }
                public string ViewModelPropertyName { get; init; } = "";
                public bool AllowSortBy { get; init; }
                public bool Exportable { get; set; }
                public Delegate? ViewModelAccessorDelegate { get; init; }
            }

            public class DisplayColumn<T, TKey, TValue> : DisplayColumn<T, TKey> where T : class
            {
                private readonly Func<T, TValue> _valueGetter;

                public DisplayColumn(string memberPath, Func<T, TValue> valueGetter, bool? supportsDefaultComparison = null)
                    => _valueGetter = valueGetter;

                public bool Aggregate { get; set; } = true;
                public Func<IEnumerable<TValue>, TValue>? Aggregation { get; set; }
                public bool IsEnum { get; init; }
                public Comparison<TValue>? EnumComparer { get; init; }
                public TValue GetValue(T row) => _valueGetter(row);
            }

            public sealed class RowPresentation<T, TKey> where T : class
            {
                public RowPresentation(T row) => Row = row;
                public T Row { get; }
                public TValue? GetProjectedValue<TValue>(DisplayColumn<T, TKey, TValue> column) => column.GetValue(Row);
            }

            public abstract class VirtualizedRowViewModel<T, TKey> : IRowViewModel where T : class
            {
                public ICommand? ToggleGroupCommand { get; set; }
                public void Present(T row) => ApplyPresentationCore(new RowPresentation<T, TKey>(row), false);
                protected virtual void ApplyPresentationCore(RowPresentation<T, TKey> projection, bool replacedInstance) { }
            }

            public class VirtualizingRowCollectionOptions<T, TKey, TRow> where T : class where TRow : VirtualizedRowViewModel<T, TKey>
            {
                public int PageSize { get; init; } = 20;
                public int FocusPageRadius { get; init; } = 1;
                public int MaxConcurrentPageLoads { get; init; } = 2;
                public int MaxTrackedPages { get; init; } = 3;
                public IScheduler NotificationScheduler { get; init; } = Scheduler.Default;
                public object? DiagnosticsSink { get; init; }
                public object? TraceSink { get; init; }
                public object? PlaceholderFactory { get; init; }
                public object? PageHydrator { get; init; }
                public Func<RowPresentation<T, TKey>, TRow> RowViewModelFactory { get; init; } = null!;
            }

            public class VirtualGrid<T, TKey, TRow> where T : class where TKey : notnull where TRow : VirtualizedRowViewModel<T, TKey>
            {
                public VirtualGrid(ISourceCache<T, TKey> source, Func<T, TKey> keySelector, IScheduler? projectionScheduler,
                    VirtualizingRowCollectionOptions<T, TKey, TRow> options, Func<TKey, string>? keyStringSelector,
                    IEqualityComparer<TKey>? keyComparer) { }

                public void SetDisplayColumns(IEnumerable<DisplayColumn<T, TKey>> columns) { }
            }
        }

        namespace VirtualGrid.Avalonia.ViewModels
        {
            using VirtualGrid.Common;

            public static class DataGridDefaults
            {
                public const int PageSize = 60;
                public const int MaxTrackedPages = 3;
                public static IScheduler? NotificationScheduler { get; set; }
            }

            public class DataGridViewModel<TModel, TKey, TRowViewModel>
                where TModel : class where TKey : notnull where TRowViewModel : VirtualizedRowViewModel<TModel, TKey>
            {
                public Action<TRowViewModel>? RowConfigurator { get; private set; }
                public Func<ISourceCache<TModel, TKey>, ICommand, VirtualizingRowCollectionOptions<TModel, TKey, TRowViewModel>?, IScheduler?,
                    Func<TKey, string>?, IEqualityComparer<TKey>?, VirtualGrid<TModel, TKey, TRowViewModel>>? GridFactory { get; set; }
                public IEnumerable<DisplayColumn<TModel, TKey>>? DefaultAllColumns { get; set; }
                public IEnumerable<DisplayColumn<TModel, TKey>>? DefaultVisibleColumns { get; set; }
                public void SetRowConfigurator(Action<TRowViewModel> configureRow) => RowConfigurator = configureRow;
                public void Connect(ISourceCache<TModel, TKey> source) { }
            }
        }

        namespace VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions
        {
            using VirtualGrid.Common;

            public static class DataGridExtensions
            {
                public static DataGridViewModel<TModel, TKey, TRowViewModel> WithColumns<TModel, TKey, TRowViewModel>(
                    this DataGridViewModel<TModel, TKey, TRowViewModel> viewModel,
                    IEnumerable<DisplayColumn<TModel, TKey>> allColumns,
                    IEnumerable<DisplayColumn<TModel, TKey>> visibleColumns)
                    where TModel : class where TKey : notnull where TRowViewModel : VirtualizedRowViewModel<TModel, TKey>
                    => viewModel;
            }
        }

        namespace ReactiveUI
        {
            public static class RxApp
            {
                public static IScheduler MainThreadScheduler => Scheduler.Immediate;
            }
        }
        """;

    /// <summary>
    /// The model and host every test starts from. Id is the key and is hidden by default, Symbol is
    /// a plain column, and Notional is calculated as Price × Quantity. Other tests edit this text
    /// through exact substrings: "public partial class OrderGridMetadata", "public sealed class
    /// Order", "[GridCalculatedColumn", "namespace Shop.ViewModels" and "[VirtualGridMetadata".
    /// Rewording any of them changes what those tests build.
    /// </summary>
    private const string OrderGrid = """
        namespace Shop.Models
        {
            public sealed class Order
            {
                public Order(System.Guid id, string symbol, decimal price, decimal quantity)
                {
                    Id = id;
                    Symbol = symbol;
                    Price = price;
                    Quantity = quantity;
                }

                public System.Guid Id { get; }
                public string Symbol { get; }
                public decimal Price { get; }
                public decimal Quantity { get; }
            }
        }

        namespace Shop.ViewModels
        {
            using Shop.Models;
            using VirtualGrid.Common;

            [VirtualGridMetadata(typeof(Order), GenerateViewModel = true)]
            public partial class OrderGridMetadata
            {
                [KeyColumn]
                [GridColumn("Id", VisibleByDefault = false)]
                private static System.Guid Id(Order order) => order.Id;

                [GridColumn("Symbol")]
                private static string Symbol(Order order) => order.Symbol;

                [GridCalculatedColumn("Notional")]
                private static decimal Notional(Order order) => order.Price * order.Quantity;
            }
        }
        """;

    [Fact]
    public void Metadata_host_gets_columns_and_row_accessors()
    {
        // Compiles the unchanged host with the generator's output and gets back generator and
        // compiler diagnostics together.
        var (output, diagnostics) = RunGenerator(OrderGrid);

        // Warnings are allowed; only an error-severity diagnostic fails the test.
        Assert.DoesNotContain(diagnostics, d => d.Severity == DiagnosticSeverity.Error);
        // The loaded assembly holds Order, the host and the generated members, which are only
        // reachable through reflection and dynamic.
        var assembly = Load(output);
        var host = assembly.GetType("Shop.ViewModels.OrderGridMetadata")!;
        var columns = host.GetNestedType("Columns")!;
        // Columns.All and Columns.Visible are static fields holding the column objects. dynamic
        // reads ColumnHeader and Aggregate from whatever concrete column type was generated.
        var all = ((IEnumerable<object>)columns.GetField("All")!.GetValue(null)!).Cast<dynamic>().ToList();
        var visible = ((IEnumerable<object>)columns.GetField("Visible")!.GetValue(null)!).Cast<dynamic>();

        Assert.Equal(["Id", "Symbol", "Notional"], all.Select(c => (string)c.ColumnHeader));
        // Id is left out of Visible because its GridColumn sets VisibleByDefault = false.
        Assert.Equal(["Symbol", "Notional"], visible.Select(c => (string)c.ColumnHeader));
        // Columns.Key returns the same object as the first column, Id, which carries KeyColumn.
        Assert.Same(all[0], columns.GetProperty("Key")!.GetValue(null));
        // Text columns aggregate by default; a key and a number column do not.
        Assert.Equal([false, true, false], all.Select(c => (bool)c.Aggregate));

        // The generated row view model takes its values through the columns, and the accessors
        // read them back from it.
        var order = Activator.CreateInstance(assembly.GetType("Shop.Models.Order")!, Guid.NewGuid(), "BTC", 2m, 3m)!;
        // GenerateViewModel = true on the host yields Shop.ViewModels.OrderViewModel. In
        // ConsumerSurface, Present wraps the Order in a RowPresentation and passes it to
        // ApplyPresentationCore.
        dynamic row = Activator.CreateInstance(assembly.GetType("Shop.ViewModels.OrderViewModel")!)!;
        row.Present((dynamic)order);
        // ColumnAccessors holds one delegate field per column, each called with the row view model
        // as its only argument.
        var accessors = host.GetNestedType("ColumnAccessors")!;
        Assert.Equal("BTC", ((Delegate)accessors.GetField("Symbol")!.GetValue(null)!).DynamicInvoke((object)row));
        // The order was built with Price 2 and Quantity 3, so Notional reads back as 2 × 3 = 6.
        Assert.Equal(6m, ((Delegate)accessors.GetField("Notional")!.GetValue(null)!).DynamicInvoke((object)row));
    }

    [Fact]
    public void Host_that_is_not_partial_is_reported_and_gets_no_columns()
    {
        // Removing partial from the declaration leaves a host the generator cannot extend.
        var (output, diagnostics) = RunGenerator(OrderGrid.Replace("public partial class", "public class"));

        // The generator reports exactly one VG0001 diagnostic, as an error, and its message names
        // the host.
        var error = Assert.Single(diagnostics, d => d.Id == "VG0001");
        Assert.Equal(DiagnosticSeverity.Error, error.Severity);
        Assert.Contains("OrderGridMetadata", error.GetMessage());
        // No Columns file is generated for that host.
        Assert.DoesNotContain(output.SyntaxTrees, t => t.FilePath.EndsWith("OrderGridMetadata.Columns.g.cs"));
    }

    /// <summary>
    /// Covers an internal class, a record, and, with the empty declaration, a host in the global
    /// namespace.
    /// </summary>
    [Theory]
    [InlineData("internal partial class OrderGridMetadata")]
    [InlineData("public partial record OrderGridMetadata")]
    [InlineData("")]
    public void Internal_record_and_global_namespace_hosts_get_columns(string declaration)
    {
        // An empty declaration puts the host in the global namespace.
        var grid = declaration.Length > 0
            ? OrderGrid.Replace("public partial class OrderGridMetadata", declaration)
            : "using Shop.Models;\nusing VirtualGrid.Common;\n" + OrderGrid[..OrderGrid.IndexOf("namespace Shop.ViewModels")] +
              OrderGrid[OrderGrid.IndexOf("[VirtualGridMetadata")..OrderGrid.LastIndexOf('}')];
        // The empty case rebuilds the text from two cuts. The first is everything before
        // "namespace Shop.ViewModels", which is the Shop.Models block. The second runs from
        // "[VirtualGridMetadata" up to the last '}', which keeps the whole host but drops its
        // namespace wrapper. The usings that sat inside that namespace are put back at the top.
        var (output, diagnostics) = RunGenerator(grid);

        Assert.DoesNotContain(diagnostics, d => d.Severity == DiagnosticSeverity.Error);
        // A host in the global namespace is looked up by its bare name.
        var host = Load(output).GetType(declaration.Length > 0 ? "Shop.ViewModels.OrderGridMetadata" : "OrderGridMetadata")!;
        Assert.NotNull(host.GetNestedType("Columns"));
    }

    [Fact]
    public void Enum_column_whose_type_has_an_alias_compiles()
    {
        // Adds an enum in which BUY is a second name for Buy's value. It also adds a Side column
        // of that type, placed before Notional, that returns the alias.
        var grid = OrderGrid
            .Replace("public sealed class Order", "public enum OrderSide { Buy = 1, Sell = 2, BUY = Buy }\n\n    public sealed class Order")
            .Replace("[GridCalculatedColumn", "[GridColumn(\"Side\")]\n        private static OrderSide Side(Order order) => OrderSide.BUY;\n\n        [GridCalculatedColumn");
        var (output, diagnostics) = RunGenerator(grid);

        Assert.DoesNotContain(diagnostics, d => d.Severity == DiagnosticSeverity.Error);
        // Reflection names a nested type with '+' after its outer type.
        Assert.NotNull(Load(output).GetType("Shop.ViewModels.OrderGridMetadata+Columns"));
    }

    /// <summary>
    /// Compiles ConsumerSurface and the given host text as one library with nullable enabled,
    /// matching the surface's #nullable enable. It runs the generator over that library and returns
    /// the updated compilation with every diagnostic.
    /// </summary>
    private static (Compilation Output, IReadOnlyList<Diagnostic> Diagnostics) RunGenerator(string grid)
    {
        var parseOptions = new CSharpParseOptions(LanguageVersion.Latest);
        // References keep only assemblies from the runtime's own directory, then add those of
        // System.Reactive (IScheduler) and DynamicData (ISourceCache). Every VirtualGrid type the
        // compilation sees is therefore one declared in ConsumerSurface.
        var runtimeDirectory = Path.GetDirectoryName(typeof(object).Assembly.Location)!;
        var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!)
            .Split(Path.PathSeparator)
            .Where(path => Path.GetDirectoryName(path) == runtimeDirectory)
            .Append(typeof(IScheduler).Assembly.Location)
            .Append(typeof(ISourceCache<,>).Assembly.Location)
            .Select(path => MetadataReference.CreateFromFile(path));
        // Each run gets its own assembly name, and several runs load into the same process.
        var input = CSharpCompilation.Create(
            "Shop" + Guid.NewGuid().ToString("N"),
            [CSharpSyntaxTree.ParseText(ConsumerSurface, parseOptions), CSharpSyntaxTree.ParseText(grid, parseOptions)],
            references,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, nullableContextOptions: NullableContextOptions.Enable));

        // The driver uses the same parse options as the input, so generated files also parse at
        // the latest language version.
        CSharpGeneratorDriver.Create([new VirtualGridSourceGenerator()], parseOptions: parseOptions)
            .RunGeneratorsAndUpdateCompilation(input, out var output, out var generatorDiagnostics);
        // Generator diagnostics such as VG0001 come first. The compiler's own errors, including
        // those in generated code, follow.
        return (output, generatorDiagnostics.Concat(output.GetDiagnostics()).ToList());
    }

    private static Assembly Load(Compilation compilation)
    {
        // Emits to memory and fails the test with the diagnostics if emitting does not succeed. It
        // then loads the image bytes with Assembly.Load.
        using var image = new MemoryStream();
        var result = compilation.Emit(image);
        Assert.True(result.Success, string.Join(Environment.NewLine, result.Diagnostics));
        return Assembly.Load(image.ToArray());
    }
}
