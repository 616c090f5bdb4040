/*
 * Avalonia user control for selecting an OTP provider, whose code only builds its visual tree from
 * the paired markup.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Controls.Primitives;
using global::Avalonia.Markup.Xaml;
using global::Avalonia.Markup.Xaml.MarkupExtensions;
using global::Avalonia.Media;
using global::Avalonia.Styling;
using global::Avalonia.Data;
using global::Avalonia.Data.Converters;
using global::Avalonia.Input;
using global::Avalonia.Layout;
using global::Avalonia.Media.Immutable;
using global::MITEVEX.WebService.Models;
namespace MITEVEX.Views.Views.Authentication.SetupOTP;
public partial class SelectOTPProviderView : global::Avalonia.Controls.UserControl
{
    public SelectOTPProviderView()
    {
        // Passing true asks the generated initializer to load the markup; without this call the
        // control shows no content.
        InitializeComponent(true);

    }
}
