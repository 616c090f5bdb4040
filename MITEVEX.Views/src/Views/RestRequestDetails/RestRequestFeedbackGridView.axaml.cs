/*
 * Avalonia user control whose layout comes from its paired markup file.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.RestRequestDetails;

public partial class RestRequestFeedbackGridView : UserControl
{
	public RestRequestFeedbackGridView()
	{
		// Builds the child controls; skipping it leaves the view empty.
		InitializeComponent();
	}
}
