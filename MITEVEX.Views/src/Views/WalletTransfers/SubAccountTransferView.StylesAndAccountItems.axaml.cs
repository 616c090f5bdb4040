/*
 * Builds the sub-account transfer view's styles and item templates in code rather than markup. A
 * style set targets combo boxes, info buttons and info icons by class. An account row shows an
 * exchange icon beside the account name, both bound to whatever data context the row receives. The
 * From and To headers share one builder that differs only in the property path. Each call returns
 * freshly built controls, and no state is kept between calls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using MITEVEX.Core.Views.Controls;
using Path = Avalonia.Controls.Shapes.Path;

namespace MITEVEX.Views.Views.WalletTransfers;

public partial class SubAccountTransferView : UserControl
{
    /// <summary>
    /// The view's own classes: the account and coin boxes, the info buttons and their icon.
    /// </summary>
    private static Styles CreateViewStyles() => new()
    {
        new Style(x => x.OfType<ComboBox>().Class("transferBox"))
        {
            // These setters reach only ComboBox controls that carry the transferBox class,
            // stretching them across their container with corners rounded to 5.
            Setters =
            {
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(5))
            }
        },
        new Style(x => x.OfType<Button>().Class("infoButton"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(2))
            }
        },
        new Style(x => x.OfType<PathIcon>().Class("infoIcon"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 14d),
                new Setter(Layoutable.HeightProperty, 14d),
                new Setter(PathIcon.DataProperty, new DynamicResourceExtension("iconInformation"))
            }
        }
    };

    /// <summary>
    /// The row's bindings set no source, so they resolve against the row's own DataContext, which
    /// must expose Exchange.Name and SubAccount.Account.Name.
    /// </summary>
    private Control BuildAccountItem()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Height = 30
        };

        var icon = new ExCoIcon
        {
            Height = 20,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 5, 0)
        };
        icon.Bind(ExCoIcon.ExchangeNameProperty, new Binding("Exchange.Name"));
        panel.Children.Add(icon);

        var text = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        text.Classes.Add("fontH5");
        text.Bind(TextBlock.TextProperty, new Binding("SubAccount.Account.Name"));
        panel.Children.Add(text);

        return panel;
    }

    private Control BuildFromAccountHeader() => BuildAccountHeader("FromAccount");

    private Control BuildToAccountHeader() => BuildAccountHeader("ToAccount");

    private Control BuildAccountHeader(string accountPath)
    {
        var panel = new DockPanel();
        var scope = new NameScope();
        // Giving each panel its own NameScope lets every header built here register the same
        // PART_ChevronPath name without clashing in a shared scope.
        NameScope.SetNameScope(panel, scope);

        // The geometry is read once from this view when the header is built, and the `as` cast
        // leaves Data null if the resource is absent or is not a Geometry.
        var chevron = new Path
        {
            Name = "PART_ChevronPath",
            Margin = new Thickness(0, 4, 0, 0),
            Stretch = Stretch.Uniform,
            Width = 9,
            Height = 9,
            Data = this.FindResource("iconChevronDown") as Geometry,
            Opacity = 0.7,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        scope.Register("PART_ChevronPath", chevron);
        // The chevron is docked right and added first, so the text added last fills the remaining
        // width under DockPanel's default last-child fill.
        DockPanel.SetDock(chevron, Avalonia.Controls.Dock.Right);
        // Unlike the geometry, the fill follows swForegroundTitle through an observable, so it
        // picks up later changes to that resource.
        chevron.Bind(Shape.FillProperty, chevron.GetResourceObservable("swForegroundTitle"));
        panel.Children.Add(chevron);

        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0)
        };
        text.Classes.Add("fontH6");
        // With "FromAccount" the path becomes DataContext.FromAccount.Name, read from the nearest
        // MenuItem ancestor rather than from the header's own context.
        text.Bind(TextBlock.TextProperty, new Binding("DataContext." + accountPath + ".Name")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(MenuItem)
            }
        });
        panel.Children.Add(text);

        return panel;
    }
}
