// Stand-in for Markdown.Avalonia's MarkdownScrollViewer and ColorTextBlock.Avalonia's CTextBlock
// (the versions served need Avalonia 12). It shows markdown as plain blocks: "#" headings as
// CTextBlocks with the classes Heading1 to Heading6, "-" and "*" items as bullets, and the other
// lines as wrapped paragraphs. Emphasis, links, tables and code are shown as written.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace ColorTextBlock.Avalonia
{
    public class CTextBlock : TextBlock
    {
        protected override Type StyleKeyOverride => typeof(TextBlock);
    }
}

namespace Markdown.Avalonia
{
    using ColorTextBlock.Avalonia;

    /// <summary>
    /// Unlike Markdown.Avalonia's control, this one does not scroll, as its content is a bare
    /// StackPanel, and MarkdownStyleName is stored but never applied.
    /// </summary>
    public class MarkdownScrollViewer : ContentControl
    {
        public static readonly StyledProperty<string?> MarkdownProperty =
            AvaloniaProperty.Register<MarkdownScrollViewer, string?>(nameof(Markdown));

        public static readonly StyledProperty<string?> MarkdownStyleNameProperty =
            AvaloniaProperty.Register<MarkdownScrollViewer, string?>(nameof(MarkdownStyleName));

        public string? Markdown
        {
            get => GetValue(MarkdownProperty);
            set => SetValue(MarkdownProperty, value);
        }

        public string? MarkdownStyleName
        {
            get => GetValue(MarkdownStyleNameProperty);
            set => SetValue(MarkdownStyleNameProperty, value);
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == MarkdownProperty)
                Content = Render(Markdown ?? string.Empty);
        }

        private static StackPanel Render(string markdown)
        {
            var panel = new StackPanel { Spacing = 4, Orientation = Orientation.Vertical };
            foreach (var raw in markdown.Replace("\r\n", "\n").Split('\n'))
            {
                var line = raw.TrimEnd();
                if (line.Length == 0)
                    continue;
                var level = line.TakeWhile(c => c == '#').Count();
                var block = new CTextBlock { TextWrapping = TextWrapping.Wrap };
                if (level is > 0 and <= 6 && line.Length > level && line[level] == ' ')
                {
                    block.Text = line[(level + 1)..];
                    block.FontWeight = FontWeight.SemiBold;
                    block.FontSize = 22 - 2 * level;
                    block.Classes.Add("Heading" + level);
                }
                else if (line.TrimStart().StartsWith("- ") || line.TrimStart().StartsWith("* "))
                {
                    block.Text = "• " + line.TrimStart()[2..];
                    block.Margin = new Thickness(12, 0, 0, 0);
                }
                else
                {
                    block.Text = line;
                }
                panel.Children.Add(block);
            }
            return panel;
        }
    }
}
