/*
 * Makes the invariant culture the default for threads without their own, so number and date text
 * doesn't follow machine regional settings.
 */
using System.Globalization;
using System.Windows;

namespace TEMImager
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        static App()
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;
        }
    }

}
