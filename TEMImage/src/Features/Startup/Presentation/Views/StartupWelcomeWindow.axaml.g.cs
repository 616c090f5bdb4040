using System;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using TEMImage.Shared.UI.Converters;

namespace TEMImage.Features.Startup.Presentation.Views;

public partial class StartupWelcomeWindow : Window, IStartupWelcomeDialog
{
    private partial class XamlClosure_34
    {
        public static object Build_5(IServiceProvider serviceProvider)
        {
            object StaticResource(string key) => new StaticResourceExtension(key).ProvideValue(serviceProvider);

            Binding WindowBinding(string path) => new Binding(path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
            };

            // Recent database entry
            var button = new Button { Name = "RecentDatabaseItemButton" };
            var nameScope = new NameScope();
            nameScope.Register("RecentDatabaseItemButton", button);
            NameScope.SetNameScope(button, nameScope);
            button.Classes.Add("secondary");
            button.Classes.Add("two-line");
            button.Bind(Button.CommandProperty, WindowBinding("DataContext.OpenRecentDatabaseCommand"));
            button.Bind(Button.CommandParameterProperty, new Binding());
            button.Bind(Visual.OpacityProperty, new Binding("Exists")
            {
                Converter = BoolConverters.TrueIsOneElsePointFive
            });

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
            };
            button.Content = grid;
            grid.Bind(Grid.ColumnSpacingProperty, new DynamicResourceExtension("Space.Small"));

            // Database icon
            var iconSurface = new Border();
            iconSurface.Classes.Add("secondary-button-icon-surface");
            grid.Children.Add(iconSurface);

            var databaseIcon = new Path();
            iconSurface.Child = databaseIcon;
            databaseIcon.Classes.Add("secondary-button-icon");
            databaseIcon.Data = (Geometry?)StaticResource("database_ext");
            databaseIcon.Bind(Shape.FillProperty, new DynamicResourceExtension("Brush.Material.primary"));
            databaseIcon.RenderTransform = new ScaleTransform { ScaleY = -1 };

            // Name and path
            var textGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            Grid.SetColumn(textGrid, 1);
            grid.Children.Add(textGrid);

            var title = new TextBlock();
            textGrid.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("DatabaseName"));
            title.Classes.Add("secondary-button-title");
            title.Classes.Add("strong");

            var subtitle = new TextBlock();
            textGrid.Children.Add(subtitle);
            Grid.SetRow(subtitle, 1);
            subtitle.Classes.Add("secondary-button-subtitle");
            subtitle.TextWrapping = TextWrapping.NoWrap;

            var toolTip = new ToolTip();
            ToolTip.SetTip(subtitle, toolTip);
            toolTip.Bind(Layoutable.MaxWidthProperty, new Binding("$parent[Window].Bounds.Width"));
            var toolTipText = new TextBlock { TextWrapping = TextWrapping.NoWrap };
            toolTipText.Bind(TextBlock.TextProperty, new Binding("FullPath"));
            toolTip.Content = toolTipText;

            var pathBinding = new MultiBinding
            {
                Converter = (Avalonia.Data.Converters.IMultiValueConverter?)StaticResource("PathFormatterConverter")
            };
            pathBinding.Bindings.Add(new Binding { Path = "FullPath" });
            pathBinding.Bindings.Add(new Binding { ElementName = "RecentDatabaseItemButton", Path = "Bounds.Width" });
            subtitle.Bind(TextBlock.TextProperty, pathBinding);

            // Open arrow, shown when the file exists
            var arrow = new Path();
            grid.Children.Add(arrow);
            Grid.SetColumn(arrow, 2);
            arrow.Classes.Add("secondary-button-icon");
            arrow.Data = (Geometry?)StaticResource("arrow_right_regular");
            arrow.Bind(Shape.FillProperty, new DynamicResourceExtension("Brush.Material.onSurfaceVariant"));
            arrow.HorizontalAlignment = HorizontalAlignment.Right;
            arrow.Bind(Visual.IsVisibleProperty, new Binding("Exists"));

            // Actions, shown when the file is missing
            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };
            grid.Children.Add(actions);
            Grid.SetColumn(actions, 2);
            actions.Bind(StackPanel.SpacingProperty, new DynamicResourceExtension("Space.ExtraSmall"));
            actions.Bind(Visual.IsVisibleProperty, new Binding("!Exists"));
            actions.VerticalAlignment = VerticalAlignment.Center;

            var browseButton = new Button();
            actions.Children.Add(browseButton);
            browseButton.Classes.Add("icon");
            ToolTip.SetTip(browseButton, TEMImage.Lang.Resources.Startup_BrowseForFile);
            browseButton.Bind(Button.CommandProperty, WindowBinding("DataContext.BrowseForDatabaseCommand"));

            var browseIcon = new Path();
            browseButton.Content = browseIcon;
            browseIcon.Data = (Geometry?)StaticResource("folder_open_regular");
            browseIcon.Bind(Shape.FillProperty, new DynamicResourceExtension("Brush.Material.onSurfaceVariant"));
            browseIcon.Bind(Layoutable.WidthProperty, new DynamicResourceExtension("Space.Medium"));
            browseIcon.Bind(Layoutable.HeightProperty, new DynamicResourceExtension("Space.Medium"));
            browseIcon.Stretch = Stretch.Uniform;
            browseIcon.RenderTransform = new ScaleTransform { ScaleY = -1 };

            var removeButton = new Button();
            actions.Children.Add(removeButton);
            removeButton.Classes.Add("icon");
            ToolTip.SetTip(removeButton, TEMImage.Lang.Resources.Startup_RemoveFromList);
            removeButton.Bind(Button.CommandProperty, WindowBinding("DataContext.RemoveRecentDatabaseCommand"));
            removeButton.Bind(Button.CommandParameterProperty, new Binding());

            var removeIcon = new Path();
            removeButton.Content = removeIcon;
            removeIcon.Data = (Geometry?)StaticResource("close_ext");
            removeIcon.Bind(Shape.StrokeProperty, new DynamicResourceExtension("Brush.Material.onSurfaceVariant"));
            removeIcon.StrokeThickness = 1.5;
            removeIcon.Bind(Layoutable.WidthProperty, new DynamicResourceExtension("Space.Medium"));
            removeIcon.Bind(Layoutable.HeightProperty, new DynamicResourceExtension("Space.Medium"));
            removeIcon.Stretch = Stretch.Uniform;

            return button;
        }
    }
}
