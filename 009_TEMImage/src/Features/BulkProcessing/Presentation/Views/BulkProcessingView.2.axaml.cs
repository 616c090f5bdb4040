using Avalonia.Controls;
using Avalonia.Data.Converters;
using TEMImage.Features.BulkProcessing.Presentation.ViewModels;
using TEMImage.Shared.UI.WIndowSizing;
using TEMImage.Shared.Utilities.UIConverters;

namespace TEMImage.Features.BulkProcessing.Presentation.Views;

public partial class BulkProcessingView : Window, IPreShowScreenConstrainable
{
   
}
