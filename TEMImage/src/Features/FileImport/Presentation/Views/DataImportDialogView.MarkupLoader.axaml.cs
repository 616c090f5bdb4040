/*
 * Creates the data import dialog window and fills it from its Avalonia XAML markup on
 * construction.
 */
using Avalonia.Controls;
using Avalonia;
using Avalonia.Markup.Xaml;
using TEMImage.Features.FileImport.Presentation.ViewModels;

namespace TEMImage.Features.FileImport.Presentation.Views;

public partial class DataImportDialogView : Window
{
    public DataImportDialogView()
    {
        // Loads the markup so the window's declared content exists.
        this.InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
