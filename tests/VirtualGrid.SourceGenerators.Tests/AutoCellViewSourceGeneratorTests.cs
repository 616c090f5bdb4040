/*
 * Compiles two small assemblies in memory and runs AutoCellViewSourceGenerator on the views one.
 * It then loads both into a private load context and runs the views module's initializer, so that
 * AutoCellViewRegistry can build a cell view for a row view model type. The pairing the test
 * expects follows the names: SWOrderDTOActionTextCellView goes with SWOrderDTOViewModel under the
 * cell name ActionText.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using VirtualGrid.Avalonia.SourceGenerators;
using VirtualGrid.Avalonia.TreeDataGridSupport.Cells;

namespace VirtualGrid.SourceGenerators.Tests;

/// <summary>
/// Runs the 007 generator on a views assembly that references a view models assembly, the way 013
/// references 008, and lets the generated module initializer fill 017's AutoCellViewRegistry.
/// </summary>
public class AutoCellViewSourceGeneratorTests
{
    private const string RowViewModels = """
        namespace MITEVEX.ViewModels.ViewModels.Orders
        {
            public sealed class SWOrderDTOViewModel { }
        }
        """;

    private const string CellViews = """
        namespace MITEVEX.Views.Views.Orders.Cells
        {
            public class SWOrderDTOActionTextCellView : Avalonia.Controls.Control { }

            // No row view model is called TradeViewModel, so this view gets no registration.
            public class TradeActionTextCellView : Avalonia.Controls.Control { }
        }
        """;

    [Fact]
    public void Cell_views_are_registered_for_the_row_view_models_they_are_named_after()
    {
        // Every assembly the test host trusts becomes a reference, so both compilations can
        // resolve Avalonia's Control.
        var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!)
            .Split(Path.PathSeparator)
            .Select(path => (MetadataReference)MetadataReference.CreateFromFile(path))
            .ToList();
        var options = new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary);
        // The views compilation references the view models compilation by metadata, as it would a
        // separate assembly.
        var viewModels = CSharpCompilation.Create("MITEVEX.ViewModels", [CSharpSyntaxTree.ParseText(RowViewModels)], references, options);
        var views = CSharpCompilation.Create("MITEVEX.Views", [CSharpSyntaxTree.ParseText(CellViews)],
            references.Append(viewModels.ToMetadataReference()), options);

        CSharpGeneratorDriver.Create(new AutoCellViewSourceGenerator())
            .RunGeneratorsAndUpdateCompilation(views, out var output, out _);

        var registrations = Assert.Single(output.SyntaxTrees, t => t.FilePath.EndsWith("MITEVEX.Views.AutoCellViewRegistrations.g.cs"));
        // Exactly one Register call is generated, and it names the cell ActionText.
        var register = Assert.Single(registrations.ToString().Split('\n'), line => line.Contains("AutoCellViewRegistry.Register("));
        Assert.Contains("\"ActionText\"", register);
        // Both assemblies load into the same fresh context, so the row type handed to the registry
        // is the one the generated code registered.
        var context = new AssemblyLoadContext(nameof(AutoCellViewSourceGeneratorTests));
        var rowType = context.LoadFromStream(Emit(viewModels)).GetType("MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel")!;
        var viewAssembly = context.LoadFromStream(Emit(output));
        // Running the module constructor triggers the generated module initializer, which fills
        // the registry.
        RuntimeHelpers.RunModuleConstructor(viewAssembly.ManifestModule.ModuleHandle);

        Assert.True(AutoCellViewRegistry.TryCreate(rowType, "ActionText", out var view));
        Assert.Equal("SWOrderDTOActionTextCellView", view.GetType().Name);
    }

    /// <summary>
    /// Emits a compilation to memory and fails with its diagnostics if emitting fails. It then
    /// rewinds the stream so LoadFromStream reads from the start.
    /// </summary>
    private static MemoryStream Emit(Compilation compilation)
    {
        var image = new MemoryStream();
        var result = compilation.Emit(image);
        Assert.True(result.Success, string.Join(Environment.NewLine, result.Diagnostics));
        image.Position = 0;
        return image;
    }
}
