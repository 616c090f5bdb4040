/*
 * Code-behind for a feedback item control, which only loads its paired Avalonia markup when
 * constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Styling;
using MITEVEX.Core.Views.Controls;
using MITEVEX.Core.Views.Converters;
using MITEVEX.WebService.Models;

namespace MITEVEX.Views.Views.Feedback;

public partial class FeedbackItemView : UserControl
{
    public FeedbackItemView()
    {
        // Loads the matching .axaml markup, so its controls and bindings exist only after this
        // call.
        InitializeComponent();
    }
}
