/*
 * Builds, in code, the status-row layout for a window that lists inversion items, along with a
 * virtualizing items panel and a converter instance. Each row is a two-column grid whose two cells
 * are each shared by two alternative controls, and the bound IsSection flag chooses which pair is
 * visible. Sizes, spacing and text formats come from theme resources and localized strings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using TEMImage.Lang;
using TEMImage.Shared.UI.WIndowSizing;
using TEMImage.Shared.Utilities.UIConverters;

namespace TEMImage.Features.LupusInversion.Presentation.Views
{
    public partial class InversionStatusView : Window, IPreShowScreenConstrainable
    {
        /// <summary>
        /// Factory methods that build the list's pieces in code instead of XAML templates. Each
        /// call returns a new instance.
        /// </summary>
        private static class StatusTemplates
        {
            public static object CreateFourDoublesConverter()
            {
                return new FourDoublesConverter();
            }

            /// <summary>
            /// A VirtualizingStackPanel only creates containers for the rows in view, so long
            /// status lists stay cheap to display.
            /// </summary>
            public static Panel CreateItemsPanel()
            {
                return new VirtualizingStackPanel();
            }

            public static Control CreateStatusRow()
            {
                var root = new Grid();
                // DynamicResourceExtension keeps the height tied to the resource, so it follows a
                // theme or resource change at runtime.
                root.Bind(Layoutable.MinHeightProperty, new DynamicResourceExtension("Size.Control.Small"));
                root.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star)
                };
                root.Bind(Grid.ColumnSpacingProperty, new DynamicResourceExtension("Space.Small"));

                // Column 0, section variant: From and To sit side by side with zero spacing, so
                // their two localized formats read as one range label.
                var sectionPanel = new StackPanel();
                root.Children.Add(sectionPanel);
                Grid.SetColumn(sectionPanel, 0);
                sectionPanel.Orientation = Orientation.Horizontal;
                sectionPanel.Bind(StackPanel.SpacingProperty, new DynamicResourceExtension("Space.Zero"));
                sectionPanel.Bind(Visual.IsVisibleProperty, new Binding("IsSection"));

                var fromText = new TextBlock();
                sectionPanel.Children.Add(fromText);
                fromText.Bind(TextBlock.TextProperty, new Binding("From") { StringFormat = Lang.Resources.Lupus_SectionFormat });
                fromText.FontWeight = FontWeight.SemiBold;

                var toText = new TextBlock();
                sectionPanel.Children.Add(toText);
                toText.Bind(TextBlock.TextProperty, new Binding("To") { StringFormat = Lang.Resources.Lupus_SectionRangeFormat });
                toText.FontWeight = FontWeight.SemiBold;

                // Column 1 holds two text blocks bound to the same StationCount. Only the format
                // string differs (soundings or models), and IsSection picks which one shows.
                var soundingsText = new TextBlock();
                root.Children.Add(soundingsText);
                Grid.SetColumn(soundingsText, 1);
                soundingsText.Bind(TextBlock.TextProperty, new Binding("StationCount") { StringFormat = Lang.Resources.Lupus_SoundingsCountSpaceFormat });
                soundingsText.Classes.Add("secondary");
                soundingsText.TextTrimming = TextTrimming.CharacterEllipsis;
                soundingsText.Bind(Visual.IsVisibleProperty, new Binding("IsSection"));

                var lineText = new TextBlock();
                root.Children.Add(lineText);
                Grid.SetColumn(lineText, 0);
                lineText.Bind(TextBlock.TextProperty, new Binding("LineNumber") { StringFormat = Lang.Resources.Lupus_LineFormat });
                lineText.FontWeight = FontWeight.SemiBold;
                // "!IsSection" negates the flag. In each column, exactly one control of the pair
                // is visible for a given row.
                lineText.Bind(Visual.IsVisibleProperty, new Binding("!IsSection"));

                var modelsText = new TextBlock();
                root.Children.Add(modelsText);
                Grid.SetColumn(modelsText, 1);
                modelsText.Bind(TextBlock.TextProperty, new Binding("StationCount") { StringFormat = Lang.Resources.Lupus_ModelCountFormat });
                modelsText.Classes.Add("secondary");
                modelsText.TextTrimming = TextTrimming.CharacterEllipsis;
                modelsText.Bind(Visual.IsVisibleProperty, new Binding("!IsSection"));

                return root;
            }
        }
    }
}
