// Stand-in for the StaticViewLocator package (a source generator that writes a view locator from
// the view models and views it finds), which no registry here serves. The program's generated
// locator is checked in (006 ViewLocator.Resolution/.DataTemplate/.ViewMap.cs) and its [StaticViewLocator] attribute is in 006's
// StaticViewLocator/StaticViewLocatorAttribute.cs; this holds the one type they name that neither
// file declares.
namespace StaticViewLocator;

/// <summary>
/// How the generated locator finds a view for a view model.
/// </summary>
public enum ViewResolutionMode
{
    /// <summary>
    /// The view registered for the view model's own type, else for the first of its base types,
    /// then of its interfaces, that has one.
    /// </summary>
    ExactThenBaseTypesThenInterfaces
}
