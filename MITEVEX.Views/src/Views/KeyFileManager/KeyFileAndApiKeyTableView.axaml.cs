/*
 * Avalonia user control whose layout comes entirely from its XAML markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.KeyFileManager;

public partial class KeyFileAndApiKeyTableView : UserControl
{
	public KeyFileAndApiKeyTableView()
	{
		// Builds the markup's controls; they don't exist until this runs.
		InitializeComponent();
	}
}
