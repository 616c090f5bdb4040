/*
 * Avalonia user control whose content comes entirely from its XAML markup.
 */
using Avalonia.Controls;

namespace BriveZa.DevTools.Views.RateLimitExercisers
{
    public partial class KrakenRateLimitExerciserView : UserControl
    {
        public KrakenRateLimitExerciserView()
        {
            // Loads that markup; without this call the control stays empty.
            this.InitializeComponent();
        }
    }
}
