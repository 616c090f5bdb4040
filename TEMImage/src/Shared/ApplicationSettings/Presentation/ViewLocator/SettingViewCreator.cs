/*
 * Creates the view control for a setting view model: it asks the model for its view type, checks
 * that type, instantiates it by reflection and binds the model as DataContext.
 */
using Avalonia.Controls;
using TEMImage.Shared.ApplicationSettings.Presentation.Interfaces;
using TEMImage.Shared.ApplicationSettings.Presentation.Views;

namespace TEMImage.Shared.ApplicationSettings.Presentation.ViewLocator
{
    public static class SettingViewCreator
    {
        public static BaseSettingView FromViewModel(ISettingViewModel setting)
        {
            Type type = setting.GetViewType();
            // Rejects types outside the BaseSettingView hierarchy before reflection runs, so the
            // cast below cannot fail.
            if (!typeof(BaseSettingView).IsAssignableFrom(type))
                throw new ArgumentException("The given view type is not a BaseSettingView: " + type.Name);
            // Activator.CreateInstance needs a public parameterless constructor; checking first
            // gives this clear error instead of a MissingMethodException.
            if (type.GetConstructor(Type.EmptyTypes) == null)
                throw new ArgumentException("The given view type does not have a parameterless constructor: " + type.Name);

            BaseSettingView view = (BaseSettingView)Activator.CreateInstance(type)!;
            view.DataContext = setting;
            return view;
        }
    }
}
