using Dock.Model.Controls;
using System.Xml.XPath;

namespace MITEVEX.ViewModels.Helpers;

/// <summary>
/// Provides access to the container UIElement for Dock.Avalonia.
/// </summary>
public interface IDockManagerContainerWrapper
{
    void RestoreDefault();
}
