/*
 * Avalonia code-behind for a user control whose constructor only loads its markup-defined layout.
 */
using System.ComponentModel.Design;
using System.Reactive;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using MITEVEX.Core.Views;


namespace MITEVEX.Views.Views.Algos.TableHeader;

public partial class AlgoDetailsTableHeaderView : UserControl
{
	public AlgoDetailsTableHeaderView()
	{
		// Named child controls from the markup are available only after this call.
		InitializeComponent();
	}
}
