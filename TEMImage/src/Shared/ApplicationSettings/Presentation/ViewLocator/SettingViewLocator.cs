/*
 * Avalonia data template that turns setting view models into controls: Match accepts only
 * ISettingViewModel, and Build resolves the view type from the model and creates that view by
 * reflection. Each failure path returns a TextBlock describing the problem instead of throwing, so
 * a broken setting shows up as text in the settings UI. Null, enum, primitive and string data are
 * rendered as plain text.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using TEMImage.Shared.ApplicationSettings.Presentation.Interfaces;
using TEMImage.Shared.ApplicationSettings.Presentation.Views.SingleSetting;

namespace TEMImage.Shared.ApplicationSettings.Presentation.ViewLocator
{
    public class SettingViewLocator : IDataTemplate
    {
        public Control Build(object? data)
        {
            if (data == null)
                return new TextBlock { Text = "Null view" };

            // Special handling for enums - these are so common that they deserve their own template that does not have to be defined for each enum that is used as a setting
            if (data.GetType().IsEnum)
                return new TextBlock { Text = $"{data}" };

            Type? viewType = null;
            // Records whether data was a setting view model; it is used only in the final
            // diagnostic text.
            bool isSetting = false;

            // First try to determine the view type through the ISetting interface
            if (typeof(ISettingViewModel).IsAssignableFrom(data.GetType()))
            {
                isSetting = true;
                var setting = (ISettingViewModel)data;
                try
                {
                    // GetViewType can throw, for example NotSupportedException for unsupported
                    // setting types in the base view model. The catch turns that into a message
                    // that includes the stack trace.
                    viewType = setting.GetViewType();
                    if (viewType == null)
                        return new TextBlock { Text = $"ViewModel {setting.GetType().Name} returned null view type for value: {setting.Value}" };
                }
                catch (Exception ex)
                {
                    return new TextBlock { Text = $"ViewModel {setting.GetType().Name} error: {ex.Message}\nStack: {ex.StackTrace}" };
                }
            }

            // Special handling for primitive types
            if (data.GetType().IsPrimitive || data is string)
                return new TextBlock { Text = $"{data}" };

            // Only types deriving from Control are instantiated; any other view type falls through
            // to the diagnostic text at the end.
            if (viewType != null && typeof(Control).IsAssignableFrom(viewType))
            {
                try
                {
                    if (viewType.GetConstructor(Type.EmptyTypes) != null)
                    {
                        Control view = (Control)Activator.CreateInstance(viewType)!;
                        // The data object itself becomes the DataContext, so the created view
                        // binds straight to the setting view model.
                        view.DataContext = data;
                        return view;
                    }
                    return new TextBlock { Text = "No parameterless constructor found for: " + viewType.Name };
                }
                catch (Exception ex)
                {
                    return new TextBlock { Text = "Error creating view " + viewType.Name + ": " + ex.Message };
                }
            }

            // Reached when data is not a setting view model or its view type is not a Control,
            // e.g. "Type is setting False, View type: null, Data: Foo".
            return new TextBlock { Text = "Type is setting " + isSetting + ", View type: " + (viewType?.Name ?? "null") + ", Data: " + data.GetType().Name };
        }

        public bool Match(object? data)
        {
            // When Build is chosen through Match it only receives setting view models; the null,
            // enum and primitive branches serve direct calls.
            return data is ISettingViewModel;
        }
    }
}
