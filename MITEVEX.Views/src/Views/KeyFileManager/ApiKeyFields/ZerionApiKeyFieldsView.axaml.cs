/*
 * Code-behind for an Avalonia user control whose layout is defined in its paired XAML markup.
 */
using System.CodeDom.Compiler;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls.Templates;
using Avalonia.Layout;

namespace MITEVEX.Views.Views.KeyFileManager.ApiKeyFields
{
	public partial class ZerionApiKeyFieldsView : UserControl
	{
		public ZerionApiKeyFieldsView()
		{
			// The generated initializer builds the control tree from that markup.
			InitializeComponent(true);
		}
	}
}
