using System.CodeDom.Compiler;
using Avalonia.Controls;
using Avalonia;
using Avalonia.Markup.Xaml;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Data;
using Avalonia.Layout;
using MITEVEX.Core.Views.Behaviors;

namespace MITEVEX.Views.Views.KeyFileManager
{
    public class KeyFileOpenView : UserControl
    {
        public KeyFileOpenView()
        {
            InitializeComponent();
        }

        [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.12.0")]
        [ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }
        }
    }
}
