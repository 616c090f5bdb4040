/*
 * Backs an Avalonia user control whose content is defined in its paired markup, loaded at
 * construction.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Data.Converters;
using MITEVEX.Core.Views.Behaviors;
using MITEVEX.Core.Views.Converters;

namespace MITEVEX.Views.Views.KeyFileManager
{
    public partial class KeyFileInfoView : UserControl
    {
        public KeyFileInfoView()
        {
            // Loads the markup; the control has no content until this runs.
            InitializeComponent();
        }
    }
}
