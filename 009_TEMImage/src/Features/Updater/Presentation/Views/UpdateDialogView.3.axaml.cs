using Avalonia.Controls;
using TEMImage.Features.Updater.Presentation.ViewModels;

namespace TEMImage.Features.Updater.Presentation.Views;

public partial class UpdateDialogView : Window
{
}
