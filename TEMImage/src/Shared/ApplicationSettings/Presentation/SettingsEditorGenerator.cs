using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using TEMImage.Shared.ApplicationSettings.Attributes;
using TEMImage.Shared.ApplicationSettings.Converters;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.ApplicationSettings.Presentation.Interfaces;
using TEMImage.Shared.ApplicationSettings.Presentation.ViewLocator;
using TEMImage.Shared.ApplicationSettings.Presentation.ViewModels;
using TEMImage.Shared.ApplicationSettings.Presentation.Views;
using TEMImage.Shared.ApplicationSettings.Settings;
using TEMImage.Shared.Localization.Service;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI.GroupBox;


namespace TEMImage.Shared.ApplicationSettings.Presentation
{
    /// <summary>
    /// Generates Avalonia UI controls for editing <see cref="ISetting"/> objects decorated with settings attributes.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This class inspects settings classes and the attributes that decorate their properties/classes
    /// (<see cref="AppSettingsCategoryAttribute"/>, <see cref="AppSettingValueAttribute"/>, etc.) to programmatically
    /// create Avalonia controls such as <see cref="GroupBox"/>, <see cref="ToggleSwitch"/>, <see cref="NumericUpDown"/>,
    /// <see cref="ComboBox"/>, <see cref="SettingDialogView"/> and layout panels. It supports both simple and
    /// compound (developer/category/feature) settings.
    /// </para>
    /// <para>
    /// The main entry points are the static BuildXXX and Generate methods which return an <see cref="Avalonia.Controls.Control"/> hierarchy that can
    /// be added to any visual tree. Generated controls are bound to an <see cref="ISetting"/> subtree passed by the caller.
    /// </para>
    /// <para>
    /// Typical usage:
    /// 1. Obtain a root or root subtree <see cref="ISetting"/> instance.
    /// 2. Call <see cref="BuildStackedSettings(ISetting, bool, bool, string[], int, int?)"/> or one of the group-box variants to obtain a visual
    ///    representation of the settings. The returned control contains two-way bindings to the provided <see cref="ISetting"/> instances; changes in UI update the settings and vice versa.
    /// </para>
    /// <para>
    /// Important notes:
    /// - <see cref="AppSettingsFeatureAttribute"/> creates a group-box with a header and description.
    /// - <see cref="AppSettingsCategoryAttribute.DeveloperCategory"/> controls whether a category is shown to non-developers.
    /// - <see cref="AppSettingValueAttribute.Toggleable"/> allows a property to be nullable with a <see cref="ToggleSwitch"/>.
    /// - Enum members are presented as <see cref="ComboBox"/> with options from <see cref="SettingsLocalization.GetEnumOptions(Type)"/>.
    /// </para>
    /// <para>
    /// Returned visual tree contains data bindings between UI controls and the supplied <see cref="ISetting"/> instances. To apply changes, the application must persist and/or validate settings through the corresponding setting APIs.
    /// </para>
    /// </remarks>
    public static class SettingsEditorGenerator
    {
        /// <summary>
        /// Creates a view-model for editing a single value using generator rules from <see cref="AppSettingValueAttribute"/>.
        /// </summary>
        /// <typeparam name="T">Type of the value.</typeparam>
        /// <param name="initialValue">Initial value to edit.</param>
        /// <param name="name">Editor display name.</param>
        /// <param name="description">Editor description.</param>
        /// <param name="minimumValue">Minimum slider/property value.</param>
        /// <param name="maximumValue">Maximum slider/property value.</param>
        /// <param name="developerSetting">Whether the setting should be treated as a developer setting.</param>
        /// <returns>The generated setting view-model.</returns>
        public static ISettingViewModel CreateSingleSettingViewModel<T>(T initialValue,
            string name, string description = null,
            double minimumValue = double.MinValue, double maximumValue = double.MaxValue, bool developerSetting = false)
        {
            // The attribute is built in place of a property annotation, so the name, limits and
            // developer flag go through the same rules as annotated settings.
            var attr = new AppSettingValueAttribute()
            {
                DisplayName = name,
                Description = description,
                DeveloperSetting = developerSetting,
                Maximum = maximumValue,
                Minimum = minimumValue
            };

            // The value lives in memory and is not attached to any settings root, so edits stay in
            // the returned view model's setting.
            var setting = new InMemorySetting<T>(initialValue, name, null);
            return GetViewModel(setting, attr);
        }

        /// <summary>
        /// Creates a visual editor for editing a single value using generator rules from <see cref="AppSettingValueAttribute"/>.
        /// </summary>
        /// <typeparam name="T">Type of the value.</typeparam>
        /// <param name="initialValue">Initial value to edit.</param>
        /// <param name="name">Editor display name.</param>
        /// <param name="description">Editor description.</param>
        /// <param name="minimumValue">Minimum slider/property value.</param>
        /// <param name="maximumValue">Maximum slider/property value.</param>
        /// <param name="developerSetting">Whether the setting should be treated as a developer setting.</param>
        /// <returns>The generated setting view.</returns>
        public static BaseSettingView CreateSingleSettingView<T>(T initialValue,
            string name, string description = null,
            double minimumValue = double.MinValue, double maximumValue = double.MaxValue, bool developerSetting = false)
        {
            var vm = CreateSingleSettingViewModel(initialValue, name, description, minimumValue, maximumValue, developerSetting);
            return SettingViewCreator.FromViewModel(vm);
        }

        /// <summary>
        /// Generates a control containing stacked vertical controls for a given settings root.
        /// Returns null ig gets an invalid settings or missing settins.
        /// </summary>
        /// <param name="rootSetting">Root setting instance.
        /// </param>
        /// <param name="developer">A flag indicating whether the developer categories should be included.
        /// </param>
        public static UserControl GenerateStacked(ISetting rootSetting, bool developer)
        {
            var panel = new DockPanel();
            // The root's own type is used. If it has no feature attribute, nothing is generated
            // and this returns null.
            var (control, detachSetting) = BuildStackedSettings(rootSetting, rootSetting.GetSettingType(), developer, false);
            if (control == null || detachSetting == null)
            {
                return null;
            }

            var controlScrollViewer = new ScrollViewer()
            {
                Content = control,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            };

            var commandPanel = new StackPanel()
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(8),
                Spacing = 8
            };

            var applyButton = new Button { Content = SettingsLocalization.Resolve("Dialog_Apply", "Apply"), Width = 80 };
            var resetButton = new Button { Content = SettingsLocalization.Resolve("Settings_Reset", "Reset"), Width = 80 };
            var defaultButton = new Button { Content = SettingsLocalization.Resolve("Settings_Default", "Default"), Width = 80 };

            // Apply copies the whole detached value back to the live setting, and Reset discards
            // pending edits by reloading from it. The Default button has no handler attached here.
            applyButton.Click += (_, _) => { rootSetting.Value = detachSetting.Value; };
            resetButton.Click += (_, _) => { detachSetting.Value = rootSetting.Value; };

            commandPanel.Children.Add(applyButton);
            commandPanel.Children.Add(resetButton);
            commandPanel.Children.Add(defaultButton);
            DockPanel.SetDock(commandPanel, Avalonia.Controls.Dock.Bottom);

            panel.Children.Add(commandPanel);
            panel.Children.Add(controlScrollViewer);

            return new UserControl() { Content = panel };
        }

        /// <summary>
        /// Generates a Avalonia UserControl containing a TabControl that contains
        /// every feature and developer categories for a given settings.
        /// Returns null if missing settings.
        /// </summary>
        /// <param name="tabCategories">List of setting root for each tab</param>
        /// <param name="developer">A flag indicating whether the developer categories should be included.</param>
        public static UserControl GenerateTabbed(IEnumerable<ISetting> tabCategories, bool developer)
        {
            var tabControl = new TabControl();
            var settings = new List<(ISetting, ISetting)>();
            foreach (var rootSetting in tabCategories)
            {
                string tabName = null;
                string tabDescription = null;
                var settingType = rootSetting.GetSettingType();
                var agtFeature = settingType.GetCustomAttribute<AppSettingsFeatureAttribute>();
                if (agtFeature != null)
                {
                    if (agtFeature.DeveloperSetting && !developer)
                    {
                        continue;
                    }

                    tabName = settingType.GetFeatureDisplayName();
                    tabDescription = settingType.GetDescription();
                }

                var agtCategory = settingType.GetCustomAttribute<AppSettingsCategoryAttribute>();
                if (agtCategory != null)
                {
                    if (agtCategory.DeveloperCategory && !developer)
                    {
                        continue;
                    }

                    // When a type carries both attributes, the category name and description win
                    // over the feature ones, because they are assigned later.
                    tabName = agtCategory.CategoryName;
                    tabDescription = agtCategory.Description;
                }

                if (string.IsNullOrEmpty(tabName))
                {
                    // A tab needs a name, so a type that is neither a feature nor a category is
                    // rejected here instead of being skipped.
                    throw new ArgumentException("The given type is not a feature or category " + settingType.FullName);
                }

                // noTitle is true because the tab header already shows the name. This means a
                // category's enable toggle has no UI on a tab.
                var (control, detached) = BuildStackedSettings(rootSetting, settingType, developer, noTitle: true);
                // The detached copy is recorded even when no control is produced, so Apply also
                // writes back tabs that were not shown.
                settings.Add((rootSetting, detached));

                if (control != null)
                {
                    var controlScrollViewer = new ScrollViewer()
                    {
                        Content = control,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
                    };

                    var tabItem = new TabItem()
                    {
                        Header = tabName,
                        Content = controlScrollViewer
                    };

                    if (!string.IsNullOrEmpty(tabDescription))
                    {
                        ToolTip.SetTip(tabItem, tabDescription);
                    }

                    tabControl.Items.Add(tabItem);
                }
            }

            // Every tab skipped or empty gives null rather than an empty dialog.
            if (tabControl.Items.Count == 0)
            {
                return null;
            }

            var outerGrid = new Grid()
            {
                RowDefinitions = new RowDefinitions("*,Auto"),
            };
            tabControl.HorizontalAlignment = HorizontalAlignment.Stretch;
            tabControl.VerticalAlignment = VerticalAlignment.Stretch;
            Grid.SetRow(tabControl, 0);
            outerGrid.Children.Add(tabControl);

            var commandPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = (double)Application.Current.FindResource("Space.MediumPlus"),
                Margin = new Thickness((double)Application.Current.FindResource("Space.MediumPlus")),
            };

            var cancelButton = new Button
            {
                Content = SettingsLocalization.Resolve("Button_Cancel", "Cancel")
            };
            // Cancel closes the hosting window without writing back, which discards the detached
            // edits. It does nothing if the control is not hosted directly in a Window.
            cancelButton.Click += (sender, _) =>
            {
                var visualParent = sender as Control;
                (visualParent?.GetVisualRoot() as Window)?.Close();
            };

            var applyButton = new Button
            {
                Content = SettingsLocalization.Resolve("Dialog_Apply", "Apply"),
            };
            // Apply writes every detached copy back to its live root, in tab order, before closing
            // the window.
            applyButton.Click += (_, _) =>
            {
                foreach (var (root, detached) in settings)
                {
                    root.Value = detached.Value;
                }

                var visualParent = applyButton.GetVisualRoot();
                (visualParent as Window)?.Close();
            };

            commandPanel.Children.Add(cancelButton);
            commandPanel.Children.Add(applyButton);

            Grid.SetRow(commandPanel, 1);
            outerGrid.Children.Add(commandPanel);

            return new UserControl() { Content = outerGrid };
        }

        /// <summary>
        /// Generates vertically stacked controls for a category property of a settings class.
        /// </summary>
        /// <param name="settings">Category setting instance to be edited.
        /// </param>
        /// <param name="type">Type of the category setting.
        /// </param>
        /// <param name="developer">A flag indicating whether the developer categories should be included.
        /// </param>
        /// <param name="noTitle">If true, only the panel is returned without a titled group.
        /// </param>
        /// <param name="categoryProperty">Property that holds the category.
        /// </param>
        /// <param name="ignore">Property names to ignore.
        /// </param>
        /// <param name="fontSize">Font size of the controls.
        /// </param>
        /// <param name="inputWidth">Width of the controls.
        /// </param>
        public static Control BuildStackedSettingsWithCategory(ISetting settings, Type type, bool developer, bool noTitle,
            PropertyInfo categoryProperty, string[] ignore = null, int fontSize = 12, int? inputWidth = default)
        {
            return BuildStackedSettings(settings, type, developer, noTitle, out _, categoryProperty, ignore,
                Orientation.Vertical, fontSize, inputWidth);
        }

        /// <summary>
        /// Generates vertically stacked controls for a category property of a settings class,
        /// using the setting's own type.
        /// </summary>
        /// <param name="settings">Category setting instance to be edited.
        /// </param>
        /// <param name="developer">A flag indicating whether the developer categories should be included.
        /// </param>
        /// <param name="noTitle">If true, only the panel is returned without a titled group.
        /// </param>
        /// <param name="categoryProperty">Property that holds the category.
        /// </param>
        /// <param name="ignore">Property names to ignore.
        /// </param>
        /// <param name="fontSize">Font size of the controls.
        /// </param>
        /// <param name="inputWidth">Width of the controls.
        /// </param>
        public static Control BuildStackedSettingsWithCategory(ISetting settings, bool developer, bool noTitle,
            PropertyInfo categoryProperty, string[] ignore = null, int fontSize = 12, int? inputWidth = default)
        {
            return BuildStackedSettings(settings, settings.GetSettingType(), developer, noTitle, out _, categoryProperty,
                ignore, Orientation.Vertical, fontSize, inputWidth);
        }

        /// <summary>
        /// Generates vertically stacked controls for a given settings root.
        /// </summary>
        /// <param name="settings">Root instance representing the settings to be edited.
        /// </param>
        /// <param name="type">Type of the root setting to use.
        /// </param>
        /// <param name="developer">A flag indicating whether the developer categories should be included.
        /// </param>
        /// <param name="noTitle">If true, only the panel is returned without a titled group.
        /// </param>
        /// <param name="ignore">Property names to ignore.
        /// </param>
        /// <param name="fontSize">Font size of the controls.
        /// </param>
        /// <param name="inputWidth">Width of the controls.
        /// </param>
        /// <returns>
        /// (Generated control, Detached root setting). The control is null if nothing could be generated.
        /// </returns>
        public static (Control, ISetting) BuildStackedSettings(ISetting settings, Type type, bool developer, bool noTitle,
            string[] ignore = null, int fontSize = 12, int? inputWidth = default)
        {
            var control = BuildStackedSettings(settings, type, developer, noTitle, out var detached, null, ignore,
                Orientation.Vertical, fontSize, inputWidth);
            return (control, detached);
        }

        /// <summary>
        /// Generates vertically stacked controls for a given settings root, using the setting's own type.
        /// </summary>
        /// <param name="settings">Root instance representing the settings to be edited.
        /// </param>
        /// <param name="developer">A flag indicating whether the developer categories should be included.
        /// </param>
        /// <param name="noTitle">If true, only the panel is returned without a titled group.
        /// </param>
        /// <param name="ignore">Property names to ignore.
        /// </param>
        /// <param name="fontSize">Font size of the controls.
        /// </param>
        /// <param name="inputWidth">Width of the controls.
        /// </param>
        public static Control BuildStackedSettings(ISetting settings, bool developer, bool noTitle,
            string[] ignore = null, int fontSize = 12, int? inputWidth = default)
        {
            return BuildStackedSettings(settings, settings.GetSettingType(), developer, noTitle, out _, null, ignore,
                Orientation.Vertical, fontSize, inputWidth);
        }

        /// <summary>
        /// Generates stacked controls for a given settings root where each label and its input are placed next to each other.
        /// </summary>
        /// <param name="settings">Root instance representing the settings to be edited.
        /// </param>
        /// <param name="type">Type of the root setting to use.
        /// </param>
        /// <param name="developer">A flag indicating whether the developer categories should be included.
        /// </param>
        /// <param name="noTitle">If true, only the panel is returned without a titled group.
        /// </param>
        /// <param name="ignore">Property names to ignore.
        /// </param>
        /// <param name="fontSize">Font size of the controls.
        /// </param>
        /// <param name="inputWidth">Width of the controls.
        /// </param>
        /// <returns>
        /// (Generated control, Detached root setting). The control is null if nothing could be generated.
        /// </returns>
        public static (Control, ISetting) BuildStackedSettingsWithLabelInput(ISetting settings, Type type, bool developer,
            bool noTitle, string[] ignore = null, int fontSize = 12, int? inputWidth = default)
        {
            var control = BuildStackedSettings(settings, type, developer, noTitle, out var detached, null, ignore,
                Orientation.Horizontal, fontSize, inputWidth);
            return (control, detached);
        }

        /// <summary>
        /// Creates a Avalonia control that hosts one or more settings categories.
        /// The first group typically contains general settings, while the second group contains advanced or group-specific settings.
        /// </summary>
        /// <param name="settings">Root instance representing the settings to be edited.
        /// </param>
        /// <param name="type">Type of the root setting to use.
        /// </param>
        /// <param name="developer">A flag indicating whether the developer categories should be included.
        /// </param>
        /// <param name="firstGroup">Property names that should belog to the first group.
        /// </param>
        /// <param name="firstTitle">The title of the first group.
        /// </param>
        /// <param name="secondTitle">The title of the second group.
        /// </param>
        /// <param name="ignore">Property names to ignore.
        /// </param>
        /// <param name="fontSize">Font size of the controls.
        /// </param>
        /// <param name="inputWidth">Width of the controls.
        /// </param>
        /// <returns>
        /// (List of controls, Detached root setting). Returns null if there was a problem with a setting.
        /// </returns>
        public static (List<Control>, ISetting) BuildGroupBoxes(ISetting settings, Type type, bool developer,
            string[] firstGroup, string firstTitle, string secondTitle, string[] ignore = null,
            int fontSize = 12, int? inputWidth = null)
        {
            // Both group boxes bind to this single detached copy, so the caller must write it back
            // to apply the edits from either group.
            var detachedRootSetting = settings.CopyToMemory(true);

            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);

            var controls = new List<Control>();

            // BuildGroupBox takes names to exclude, so the first group is built by excluding
            // everything not in firstGroup. For example, with properties A, B, C and firstGroup =
            // [A], the list [B, C] is excluded and only A is shown.
            var firstControlSetting = properties
                .Where(p => !firstGroup.Contains(p.Name))
                .Select(p => p.Name)
                .ToArray();

            firstControlSetting = firstControlSetting.Concat(ignore ?? []).ToArray();

            var firstGroupControl = BuildGroupBox(detachedRootSetting, type, developer, firstTitle,
                firstControlSetting, orientation: Orientation.Horizontal, fontSize: fontSize, inputWidth: inputWidth);
            // BuildGroupBox returns null only when the title is null or empty, so this catches a
            // missing title rather than an empty group.
            if (firstGroupControl == null)
            {
                throw new ArgumentException("No controls were generated for the first group");
            }

            controls.Add(firstGroupControl);

            // The second group is the inverse: names in firstGroup are excluded, so it shows every
            // property that is not in firstGroup.
            var secondControlSetting = properties
                .Where(p => firstGroup.Contains(p.Name))
                .Select(p => p.Name)
                .ToArray();

            secondControlSetting = secondControlSetting.Concat(ignore ?? []).ToArray();

            var secondGroupControl = BuildGroupBox(detachedRootSetting, type, developer, secondTitle,
                secondControlSetting, orientation: Orientation.Horizontal, fontSize: fontSize, inputWidth: inputWidth);
            if (secondGroupControl == null)
            {
                // This check is for the second group even though the message names the first.
                throw new ArgumentException("No controls were generated for the first group");
            }

            controls.Add(secondGroupControl);

            return (controls, detachedRootSetting);
        }

        /// <summary>
        /// Creates a Avalonia control that hosts one or more settings categories.
        /// The first group typically contains general settings, while the second group contains advanced or group-specific settings.
        /// </summary>
        /// <param name="settings">Root instance representing the settings to be edited.
        /// </param>
        /// <param name="type">Type of the root setting to use.
        /// </param>
        /// <param name="developer">A flag indicating whether the developer categories should be included.
        /// </param>
        /// <param name="title">The title of the group. If null or empty, returns null.
        /// </param>
        /// <param name="members">Property names to use while generating the GroupBox.
        /// </param>
        /// <param name="ignore">Property names to ignore.
        /// </param>
        /// <param name="fontSize">Font size of the controls.
        /// </param>
        /// <param name="inputWidth">Width of the controls.
        /// </param>
        public static Control BuildGroupBox(ISetting settings, Type type, bool developer, string title,
            string[] members = null, string[] ignore = null, double fontSize = 12, int? inputWidth = null)
        {
            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);

            var group = Array.Empty<string>();
            // members is an allow-list, turned into an exclude list of every other property name.
            // A null members means all properties are included, minus ignore.
            if (members != null)
            {
                group = properties
                    .Where(p => !members.Contains(p.Name))
                    .Select(p => p.Name)
                    .ToArray();
            }

            group = group.Concat(ignore ?? []).ToArray();
            // The exclude list is passed positionally as the ignore parameter of the other
            // overload, because of the named orientation argument.
            var groupControl = BuildGroupBox(settings, type, developer, title, group, orientation: Orientation.Horizontal, fontSize: fontSize, inputWidth: inputWidth);
            if (groupControl == null)
            {
                throw new ArgumentException("No controls were generated");
            }

            return groupControl;
        }

        /// <summary>
        /// Creates a dialog window that wraps the settings UI (stacked group box or dialog depending on feature attribute).
        /// Returns null if the type is not a settings class or if developer setting visibility does not match.
        /// </summary>
        /// <param name="settings">Root instance representing the settings to be edited.
        /// </param>
        /// <param name="type">Type of the root setting to use.
        /// </param>
        /// <param name="developer">A flag indicating whether the developer categories should be included.
        /// </param>
        public static Window BuildSettingDialog(ISetting settings, Type type, bool developer, bool noTitle)
        {
            // This copy is made with false, unlike the stacked builders. The dialog view model
            // receives both the live settings and this copy for its apply logic.
            var detached = settings.CopyToMemory(false);

            string dlgTitle = null;

            var agtFeature = type.GetCustomAttribute<AppSettingsFeatureAttribute>();
            if (agtFeature != null)
            {
                if (agtFeature.DeveloperSetting && !developer)
                {
                    return null;
                }

                dlgTitle = type.GetFeatureDisplayName();
            }

            var agtCategory = type.GetCustomAttribute<AppSettingsCategoryAttribute>();
            if (agtCategory != null)
            {
                if (agtCategory.DeveloperCategory && !developer)
                {
                    return null;
                }

                dlgTitle = agtCategory.CategoryName;
            }

            // This repeats the assignment above and only adds a fallback to the type name when the
            // category has no name.
            if (agtCategory != null)
            {
                dlgTitle = agtCategory.CategoryName ?? type.Name;
            }

            if (string.IsNullOrEmpty(dlgTitle))
            {
                return null;
            }

            var vm = SettingToPresentationExtension.GetViewModel(detached, developer);
            if (vm != null)
            {
                return new SettingDialogView(new SettingDialogViewModel(dlgTitle, vm, settings, detached));
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Generates a control containing stacked vertical controls for a given settings root.
        /// Returns null ig gets an invalid settings or missing settins.
        /// </summary>
        /// <param name="settings">Root instance representing the settings to be edited.
        /// </param>
        /// <param name="type">Type of the root setting to use.
        /// </param>
        /// <param name="developer">A flag indicating whether the developer categories should be included.
        /// </param>
        /// <param name="noTitle">For feature/category setting, creates only group this does not have title.
        /// </param>
        /// <param name="detachedSetting">returns the detached setting from settings that is used for edit.
        /// </param>
        public static Control BuildStackedSettings(ISetting settings, Type type, bool developer, bool noTitle, out ISetting detachedSetting,
            PropertyInfo categoryProperty = null, string[] ignore = null, Orientation orientation = Orientation.Vertical,
            int fontSize = 12, int? inputWidth = default)
        {
            // The editors bind to an in-memory copy, not to the live settings, so edits reach the
            // caller's settings only when the returned detachedSetting is written back, as Apply
            // does. The copy is made before any early return, so detachedSetting is set even when
            // the method returns null.
            detachedSetting = settings.CopyToMemory(true);
            string compoundHeading = null;
            string compoundDescription = null;
            var categoryAttr = categoryProperty?.GetCustomAttribute<AppSettingsCategoryAttribute>();
            // Without a category property the heading comes from the type's feature attribute.
            // With one it comes from the property's display name, and the developer check uses the
            // property's category attribute.
            if (categoryProperty == null)
            {
                var agtFeature = type.GetCustomAttribute<AppSettingsFeatureAttribute>();
                if (agtFeature != null)
                {
                    if (agtFeature.DeveloperSetting && !developer)
                    {
                        return null;
                    }

                    compoundHeading = type.GetFeatureDisplayName();
                    compoundDescription = type.GetDescription();
                }
            }
            else
            {
                // The property holds a category that needs to be generated
                if (categoryAttr != null && categoryAttr.DeveloperCategory && !developer)
                {
                    return null;
                }

                compoundHeading = categoryProperty.GetDisplayName();
                compoundDescription = categoryProperty.GetDescription();
            }

            // A type with no feature heading and no category property gives a null control;
            // callers treat this as "nothing to show".
            if (string.IsNullOrEmpty(compoundHeading))
            {
                return null;
            }

            var panel = new StackPanel() { Orientation = Orientation.Vertical, Margin = new Thickness(5), Spacing = 6 };

            // An empty string means "no enable property". It is compared against property names
            // below and decides whether the group box is toggleable.
            var propertyToggle = string.Empty;
            if (!string.IsNullOrEmpty(categoryAttr?.EnableProperty))
            {
                propertyToggle = categoryAttr.EnableProperty;
            }

            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (var prop in properties)
            {
                if (ignore != null && ignore.Contains(prop.Name))
                {
                    continue;
                }

                // There is a category property set generate stacked controls from that category
                var propCategoryAttr = prop.GetCustomAttribute<AppSettingsCategoryAttribute>();
                if (propCategoryAttr != null)
                {
                    if (propCategoryAttr.DeveloperCategory && !developer)
                    {
                        continue;
                    }

                    // Nested categories recurse into the same detached copy, so their edits go
                    // into this detachedSetting too. noTitle is forced false, so nested categories
                    // always get their own titled group.
                    var control = BuildStackedSettingsWithCategory(detachedSetting.GetSubSetting(prop.Name, prop.PropertyType), prop.PropertyType,
                        developer, noTitle: false, prop);
                    if (control != null)
                    {
                        panel.Children.Add(control);
                    }
                }
                else
                {
                    // Add editor controls based on the property type + attribute
                    if (prop.GetCustomAttribute<AppSettingValueAttribute>() is { } attr)
                    {
                        if (attr.DeveloperSetting && !developer)
                        {
                            continue;
                        }

                        // Properties whose type has no value editor are skipped here instead of
                        // failing, unlike GetViewModel, which throws for such types.
                        if (!SettingsPresentationSupport.SupportsValueEditor(prop.PropertyType))
                        {
                            continue;
                        }

                        // The enable bool is not given its own editor, because it is edited
                        // through the group box toggle bound below. It is skipped only when it is
                        // actually a bool.
                        if (prop.Name == propertyToggle && prop.PropertyType == typeof(bool))
                        {
                            continue;
                        }

                        var edit = BuildPropertyEditor(prop, detachedSetting.GetSubSetting(prop.Name, prop.PropertyType),
                            attr, orientation, fontSize, inputWidth);
                        panel.Children.Add(edit);
                    }
                }
            }

            // With noTitle the heading and description are dropped, and the enable property gets
            // no UI at all, because the toggle lives only on the group box.
            if (!noTitle)
            {
                var groupBox = new GroupBox()
                {
                    Header = compoundHeading,
                    Mode = propertyToggle != string.Empty
                        ? GroupBoxMode.Toggleable
                        : GroupBoxMode.Normal,
                    Content = panel
                };
                if (!string.IsNullOrEmpty(compoundDescription))
                {
                    groupBox.HeaderToolTip = compoundDescription;
                }

                // Special check if this is a feature groupbox and has enable property that is boolean
                if (propertyToggle != string.Empty)
                {
                    // The group box active state is bound two-way to the enable property of the
                    // detached copy, so toggling the header counts as an ordinary pending edit.
                    var fSub = detachedSetting.GetSubSetting(propertyToggle, typeof(bool));
                    var binding = new Binding("Value", BindingMode.Default)
                    {
                        Source = fSub,
                        Mode = BindingMode.TwoWay
                    };
                    BindEditor(groupBox, binding, typeof(bool));
                }

                return groupBox;
            }

            return panel;
        }

        /// <summary>
        /// Creates a GroupBox for a category settings containing controls for each property.
        /// </summary>
        /// <param name="settings">Root instance representing the settings to be edited.
        /// </param>
        /// <param name="type">Type of the root setting to use.
        /// </param>
        /// <param name="developer">A flag indicating whether the developer categories should be included.
        /// </param>
        /// <param name="title">The title of the group. If null or empty, returns null.
        /// </param>
        /// <param name="ignore">Property names to ignore.
        /// </param>
        /// <param name="orientation">Orientation between inner controls.
        /// </param>
        /// <param name="fontSize">Font size of the controls.
        /// </param>
        /// <param name="inputWidth">Width of the controls.
        /// </param>
        public static Control BuildGroupBox(ISetting settings, Type type, bool developer, string title, string[] ignore = null,
            Orientation orientation = Orientation.Vertical, double fontSize = 12, int? inputWidth = default)
        {
            if (string.IsNullOrEmpty(title))
            {
                return null;
            }

            var scrollViewer = new ScrollViewer();
            // A property is kept unless ignore contains its name; a null ignore keeps every
            // property.
            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => ignore?.Contains(p.Name) != true)
                .ToList();

            var panel = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(2), Spacing = 2 };
            foreach (var prop in properties)
            {
                // Check if the property is a category and if it is then add it.
                var categoryOuterAttr = prop.GetCustomAttribute<AppSettingsCategoryAttribute>();
                if (categoryOuterAttr != null)
                {
                    if (categoryOuterAttr.DeveloperCategory && !developer)
                    {
                        continue;
                    }

                    // Unlike BuildStackedSettings, these editors bind to the given settings
                    // directly without detaching, so whether edits are pending or live depends on
                    // what the caller passes.
                    var control = BuildStackedSettingsWithCategory(settings.GetSubSetting(prop.Name, prop.PropertyType),
                        prop.PropertyType,
                        developer, noTitle: false, prop);
                    if (control != null)
                    {
                        panel.Children.Add(control);
                    }
                }
                else
                {
                    var valueAttr = prop.GetCustomAttribute<AppSettingValueAttribute>();
                    if (valueAttr != null)
                    {
                        if (valueAttr.DeveloperSetting && !developer)
                        {
                            continue;
                        }

                        // Properties without a supported editor are skipped silently rather than
                        // throwing.
                        if (!SettingsPresentationSupport.SupportsValueEditor(prop.PropertyType))
                        {
                            continue;
                        }

                        var edit = BuildPropertyEditor(prop, settings.GetSubSetting(prop.Name, prop.PropertyType), valueAttr,
                            orientation, fontSize, inputWidth);
                        panel.Children.Add(edit);
                    }
                }
            }

            scrollViewer.Content = panel;
            return new GroupBox
            {
                Header = title,
                Mode = GroupBoxMode.Normal,
                Content = scrollViewer
            };
        }

        /// <summary>
        /// Creates a vertical stack panel with the settings views. Each view contains a label and an input control.
        /// </summary>
        /// <param name="settings">Root instance representing the settings to be edited.
        /// </param>
        /// <param name="type">Type of the root setting to use.
        /// </param>
        /// <param name="developer">A flag indicating whether the developer categories should be included.
        /// </param>
        /// <param name="ignore">Property names to ignore.
        /// </param>
        /// <param name="fontSize">Font size of the controls.
        /// </param>
        /// <param name="inputWidth">Width of the controls.
        /// </param>
        /// <param name="inputHeight">Optional height for editor controls, such as numeric input controls.
        /// </param>
        public static Control BuildLabelInputRows(ISetting settings, Type type, bool developer, string[] ignore = null,
            double fontSize = 12, double? inputWidth = null, double? inputHeight = null)
        {
            var panel = new StackPanel { Orientation = Orientation.Vertical, Spacing = 2 };
            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (var prop in properties)
            {
                if (ignore != null && ignore.Contains(prop.Name))
                {
                    continue;
                }

                var valueAttr = prop.GetCustomAttribute<AppSettingValueAttribute>();
                if (valueAttr == null)
                {
                    continue;
                }

                if (valueAttr.DeveloperSetting && !developer)
                {
                    continue;
                }

                // Passing prop lets the view model take its name and description from the
                // property. GetViewModel is called without an owner here, so manual-value presets
                // fall back to a plain enum editor in these rows.
                var vm = SettingToPresentationExtension.GetViewModel(settings.GetSubSetting(prop.Name, prop.PropertyType), developer, prop);
                // A null view model means no editor is available for this property, and the row is
                // left out.
                if (vm == null)
                {
                    continue;
                }

                var control = SettingViewCreator.FromViewModel(vm);
                ApplyInputWidth(control, inputWidth, inputHeight);
                panel.Children.Add(control);
            }

            return panel;
        }

        /// <summary>
        /// Applies requested input dimensions to editor controls and label spacing to setting labels in the generated view.
        /// </summary>
        /// <param name="view">Generated setting view.</param>
        /// <param name="inputWidth">Optional input width. If null, editor controls keep their generated default width.</param>
        /// <param name="inputHeight">Optional input height for editor controls. If null, editor controls keep their generated default height.</param>
        private static void ApplyInputWidth(Control view, double? inputWidth, double? inputHeight)
        {
            // With neither dimension given, the generated sizes are left untouched and the walk is
            // skipped.
            if (!inputWidth.HasValue && !inputHeight.HasValue)
            {
                return;
            }

            foreach (var child in view.GetLogicalDescendants().OfType<Control>())
            {
                // A missing dimension falls back to the child's current value, so only the
                // requested dimension changes.
                var width = inputWidth ?? child.Width;
                var height = inputHeight ?? child.Height;

                if (child is NumericUpDown or ComboBox or TextBox)
                {
                    child.Width = width;
                    child.HorizontalAlignment = HorizontalAlignment.Right;
                    child.Height = height;
                }
                else if (child is TextBlock label)
                {
                    // Labels marked "setting-label" keep their horizontal margin but get 2px top
                    // and bottom margins; any other TextBlock is right-aligned.
                    if (label.Classes.Contains("setting-label"))
                    {
                        var margin = label.Margin;
                        label.Margin = new Thickness(margin.Left, 2d, margin.Right, 2d);
                    }
                    else
                    {
                        label.HorizontalAlignment = HorizontalAlignment.Right;
                    }
                }
            }
        }

        /// <summary>
        /// Creates group boxes for ISetting properties, where group boxes are toggleable if property has property setted for enabling if has the GroupBoxMode.Toggleable.
        /// </summary>
        /// <param name="settings">Root instance representing the settings to be edited.
        /// </param>
        /// <param name="developer">A flag indicating whether the developer categories should be included.
        /// </param>
        /// <param name="ignore">Property names to ignore.
        /// </param>
        /// <param name="fontSize">Font size of the controls.
        /// </param>
        /// <param name="inputWidth">Width of the controls.
        /// </param>
        /// <param name="inputHeight">Optional height for editor controls, such as numeric input controls.
        /// </param>
        public static Control BuildToggleableCategoryStack(ISetting settings, bool developer, string[] ignore = null,
            int fontSize = 12, double? inputWidth = null, double? inputHeight = null)
        {
            var stack = new StackPanel { Orientation = Orientation.Vertical, Spacing = 2 };
            var type = settings.GetSettingType();
            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (var categoryProp in properties)
            {
                var categoryAttr = categoryProp.GetCustomAttribute<AppSettingsCategoryAttribute>();
                if (categoryAttr == null)
                {
                    continue;
                }

                if (categoryAttr.DeveloperCategory && !developer)
                {
                    continue;
                }

                if (ignore != null && ignore.Contains(categoryProp.Name))
                {
                    continue;
                }

                var control = BuildToggleableCategoryGroupBox(settings.GetSubSetting(categoryProp.Name, categoryProp.PropertyType),
                    categoryProp, developer, fontSize, inputWidth, inputHeight);
                stack.Children.Add(control);
            }

            return stack;
        }

        /// <summary>
        /// Creates a compact card group for the provided category setting.
        /// </summary>
        /// <param name="categorySetting">Category setting instance used as the group content and enabled state source.</param>
        /// <param name="categoryProp">Property metadata used for the card title and tooltip.</param>
        /// <param name="developer">Whether developer-only settings should be included.</param>
        /// <param name="fontSize">Font size for generated labels.</param>
        /// <param name="inputWidth">Optional width for generated input controls.</param>
        /// <param name="inputHeight">Optional height for generated input controls.</param>
        /// <returns>The generated category controls.</returns>
        private static Control BuildToggleableCategoryGroupBox(ISetting categorySetting, PropertyInfo categoryProp,
            bool developer, int fontSize, double? inputWidth, double? inputHeight)
        {
            var categoryType = categoryProp.PropertyType;
            // A category counts as toggleable only if it has a bool property named exactly
            // "Enabled". That property is hidden from the rows and drives the card header toggle
            // instead.
            var enabledProp = categoryType.GetProperty("Enabled");
            var hasEnabledToggle = enabledProp != null && enabledProp.PropertyType == typeof(bool);
            string[] ignore = hasEnabledToggle ? [enabledProp!.Name] : null;
            var content = BuildLabelInputRows(categorySetting, categoryType, developer, ignore, fontSize,
                inputWidth, null);
            var hasVisibleContent = content is Panel panel && panel.Children.Count > 0;

            var card = new GroupBox
            {
                Header = categoryProp.GetDisplayName(),
                HeaderToolTip = categoryProp.GetDescription() ?? string.Empty,
                Mode = hasEnabledToggle ? GroupBoxMode.Toggleable : GroupBoxMode.Normal,
                Content = content,
            };
            card.Classes.Add("card-group");
            // A card with no rows starts collapsed and is not tied to the enabled state, so an
            // empty card never expands.
            if (!hasVisibleContent)
            {
                card.IsExpanded = false;
            }

            if (hasEnabledToggle)
            {
                var stateSetting = categorySetting.GetSubSetting(enabledProp!.Name, typeof(bool));
                // The toggle state is two-way, so the header switch writes Enabled. Expansion is
                // one-way from Enabled, so enabling a category opens its card and disabling it
                // collapses the card.
                card.Bind(GroupBox.IsActiveProperty, new Binding("Value", BindingMode.Default) { Source = stateSetting, Mode = BindingMode.TwoWay });
                if (hasVisibleContent)
                {
                    card.Bind(GroupBox.IsExpandedProperty, new Binding("Value", BindingMode.Default) { Source = stateSetting, Mode = BindingMode.OneWay });
                }
            }

            return card;
        }

        /// <summary>
        /// Builds a control for a single property. Handles the toggleable behaviour.
        /// </summary>
        /// <param name="prop">Property metadata.
        /// </param>
        /// <param name="subSetting">Setting for the property.
        /// </param>
        /// <param name="attr">AppSettingValue attribute from the property.
        /// </param>
        /// <param name="orientation">Orientation between inner controls.
        /// </param>
        /// <param name="fontSize">Font size of the controls.
        /// </param>
        /// <param name="inputWidth">Width of the controls.
        /// </param>
        private static Control BuildPropertyEditor(PropertyInfo prop, ISetting subSetting, AppSettingValueAttribute attr,
            Orientation orientation = Orientation.Vertical, double fontSize = 12, int? inputWidth = default)
        {
            // Model values always use the view-model editor in resistivity units, whatever the
            // orientation and width arguments say.
            if (attr.IsModelValue)
            {
                return SettingViewCreator.FromViewModel(
                    GetViewModel(subSetting, attr, prop, ModelUnit.Resistivity));
            }

            var name = prop.GetDisplayName();
            var description = prop.GetDescription();
            // With no width the input column is star-sized; otherwise it is a fixed pixel width.
            // For example, 120 gives the column spec "*,120".
            var iWidth = inputWidth == null ? "*" : inputWidth.ToString();

            ToggleSwitch toggleSwitch = null;

            if (orientation == Orientation.Horizontal)
            {
                var grid = new Grid()
                {
                    ColumnDefinitions = new ColumnDefinitions("*," + iWidth),
                    Margin = new Thickness(0, 0),
                };

                var nameText = new TextBlock
                {
                    Text = name,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = fontSize,
                    Margin = new Thickness(0, 0, 8, 0),
                };

                if (attr?.Toggleable == true)
                {
                    var panel = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Center,
                        Spacing = 3,
                        Margin = new Thickness(0, 0, 0, 0),
                    };

                    panel.Children.Add(nameText);

                    toggleSwitch = new ToggleSwitch()
                    {
                        OnContent = "",
                        OffContent = "",
                        IsChecked = subSetting.Value != null,
                    };

                    panel.Children.Add(toggleSwitch);

                    Grid.SetColumn(panel, 0);
                    grid.Children.Add(panel);
                }
                else
                {
                    Grid.SetColumn(nameText, 0);
                    grid.Children.Add(nameText);
                }

                if (!string.IsNullOrEmpty(description))
                {
                    ToolTip.SetTip(nameText, description);
                }

                var editor = CreateEditorForType(prop.PropertyType, orientation, fontSize, inputWidth);

                // The BindingMode passed to the constructor is overridden by Mode, so the binding
                // is two-way.
                var binding = new Binding("Value", BindingMode.OneWay)
                {
                    Source = subSetting,
                    Mode = BindingMode.TwoWay
                };
                BindEditor(editor, binding, subSetting.GetSettingType());

                if (toggleSwitch != null)
                {
                    var bindingForToggle = new Binding("IsChecked", BindingMode.OneWay)
                    {
                        Source = toggleSwitch,
                        Mode = BindingMode.TwoWay
                    };

                    // The editor is enabled only while the toggle is on, so a cleared (null) value
                    // cannot be edited until the toggle is switched back on.
                    editor.Bind(InputElement.IsEnabledProperty, bindingForToggle);

                    object previousValue = null;
                    // Switching off stores the current value and clears the setting to null.
                    // Switching back on restores the stored value.
                    toggleSwitch.IsCheckedChanged += (sender, e) =>
                    {
                        if (toggleSwitch.IsChecked == false)
                        {
                            previousValue = subSetting.Value;
                            subSetting.Value = null;
                        }
                        else if (toggleSwitch.IsChecked == true && subSetting.Value == null)
                        {
                            subSetting.Value = previousValue;
                        }
                    };
                }

                Grid.SetColumn(editor, 1);
                grid.Children.Add(editor);

                return grid;
            }

            var stackPanel = new StackPanel { Orientation = orientation, Spacing = 3, Margin = new Thickness(0, 0) };
            var stackNameText = new TextBlock
            {
                Text = name,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 0)
            };
            if (!string.IsNullOrEmpty(description))
            {
                ToolTip.SetTip(stackNameText, description);
            }

            stackPanel.Children.Add(stackNameText);
            // The vertical layout calls the editor factory with default orientation, font size and
            // width, so fontSize and inputWidth have no effect in this branch.
            var inputEditor = CreateEditorForType(prop.PropertyType);

            var binding2 = new Binding("Value", BindingMode.OneWay)
            {
                Source = subSetting,
                Mode = BindingMode.TwoWay
            };
            BindEditor(inputEditor, binding2, subSetting.GetSettingType());

            stackPanel.Children.Add(inputEditor);

            return stackPanel;
        }

        /// <summary>
        /// Creates an Avalonia editor control for a given CLR type.
        /// </summary>
        /// <param name="type">The target CLR type for the editor.</param>
        /// <param name="orientation">The orientation to use.</param>
        /// <param name="fontSize">The font size to use.</param>
        /// <param name="inputWidth">The width of the control.</param>
        private static Control CreateEditorForType(Type type, Orientation orientation = Orientation.Vertical,
            double fontSize = 12, int? inputWidth = default)
        {
            var effectiveType = Nullable.GetUnderlyingType(type) ?? type;
            // -1 marks "no explicit width". Horizontal rows default to 100px, while vertical
            // editors keep their natural width unless inputWidth is given.
            var width = inputWidth ?? (orientation == Orientation.Horizontal ? 100 : -1);

            if (effectiveType == typeof(bool))
            {
                return new CheckBox { HorizontalAlignment = HorizontalAlignment.Right, FontSize = fontSize };
            }

            if (effectiveType.IsEnum)
            {
                var combo = new ComboBox
                {
                    ItemsSource = SettingsLocalization.GetEnumOptions(effectiveType),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    FontSize = fontSize
                };
                if (width > 0)
                {
                    combo.Width = width;
                }

                return combo;
            }

            // decimal gets a TextBox here, even though GetViewModel treats decimal as numeric.
            if (effectiveType == typeof(int) ||
                effectiveType == typeof(double) ||
                effectiveType == typeof(float))
            {
                var numeric = new NumericUpDown
                {
                    HorizontalAlignment = HorizontalAlignment.Right,
                    FontSize = fontSize,
                    FormatString = "{0}",
                    ShowButtonSpinner = false,
                    NumberFormat = System.Globalization.CultureInfo.InvariantCulture.NumberFormat
                };
                if (width > 0)
                {
                    numeric.Width = width;
                }

                return numeric;
            }

            if (effectiveType == typeof(Color))
            {
                return new ColorPicker
                {
                    HorizontalAlignment = HorizontalAlignment.Right,
                };
            }

            // Every other type, including string, falls back to a text box. It stretches in
            // vertical layouts and is right-aligned beside the label in horizontal ones.
            var tb = new TextBox
            {
                HorizontalAlignment = orientation == Orientation.Horizontal
                    ? HorizontalAlignment.Right
                    : HorizontalAlignment.Stretch,
                FontSize = fontSize
            };
            if (width > 0)
            {
                tb.Width = width;
            }

            return tb;
        }

        /// <summary>
        /// Creates an appropriate <see cref="ISettingViewModel"/> for a single simple setting (non-compound) based on its CLR type and attribute metadata.
        /// Throws <see cref="NotSupportedException"/> if the type is unsupported.
        /// </summary>
        /// <param name="setting">The setting instance to edit.
        /// </param>
        /// <param name="attr">Attribute metadata that controls editor behaviour and constraints.
        /// </param>
        /// <param name="prop">Optional property info used to read its display name and description directly.
        /// </param>
        /// <param name="modelUnit">Which of the two resistivity models (resistivity or conductivity) shows the value.
        /// </param>
        /// <param name="owner">
        /// Optional parent setting. Only needed for enum presets that name a manual value property, which require
        /// access to the sibling value setting.
        /// </param>
        public static ISettingViewModel GetViewModel(ISetting setting, AppSettingValueAttribute attr, PropertyInfo prop = null,
            ModelUnit modelUnit = ModelUnit.Resistivity, ISetting owner = null)
        {
            var settingType = setting.GetSettingType();
            var effectiveType = Nullable.GetUnderlyingType(settingType) ?? settingType;

            // Name precedence is property display name, then attribute DisplayName, then the
            // setting's own name.
            var name = prop?.GetDisplayName() ?? attr.DisplayName ?? setting.GetSettingName();
            // When a property is given, its description is used even if it is null, and the
            // attribute Description is ignored.
            var description = prop != null ? prop.GetDescription() : attr.Description;

            // For the conductivity model the attribute can provide alternate wording
            // through localization keys.
            if (modelUnit == ModelUnit.Conductivity)
            {
                if (!string.IsNullOrWhiteSpace(attr.ConductivityDisplayNameKey))
                {
                    name = SettingsLocalization.Resolve(attr.ConductivityDisplayNameKey, name);
                }

                if (!string.IsNullOrWhiteSpace(attr.ConductivityDescriptionKey))
                {
                    description = SettingsLocalization.ResolveOptional(attr.ConductivityDescriptionKey, description);
                }
            }

            // This check runs after the names are resolved but before any view model is made, so
            // an unsupported type always throws regardless of the attribute.
            if (!SettingsPresentationSupport.SupportsValueEditor(settingType))
            {
                throw new NotSupportedException($"Setting type not supported: {effectiveType.Name}");
            }

            if (effectiveType.IsEnum)
            {
                // A preset that names a manual value companion becomes a compound control of the preset
                // choice and the companion value.
                if (!string.IsNullOrEmpty(attr.ManualValueProperty) && prop != null && owner != null)
                {
                    return CreatePresetWithManualValue(setting, effectiveType, attr.ManualValueProperty, prop, owner,
                        name, description, modelUnit);
                }

                return new SingleEnumSettingViewModel(setting, name, description, effectiveType);
            }
            else if (effectiveType == typeof(int) ||
                     effectiveType == typeof(double) ||
                     effectiveType == typeof(float) ||
                     effectiveType == typeof(decimal))
            {
                // SliderStep is converted to decimal, so it must fit in decimal's range.
                var step = (decimal)attr.SliderStep;

                var numericViewModel = new SingleNumericSettingViewModel(setting, name, description,
                    settingType, attr.Minimum, attr.Maximum, step, attr.UseSlider, attr.SliderDisplayMultiplier,
                    attr.SliderDisplayFormat, attr.DisplayAsPercent, attr.PercentScale, attr.IsModelValue,
                    modelUnit, attr.Decimals);
                // AutoManual wraps the numeric editor in an auto/manual switch that starts from
                // ManualDefault.
                if (attr.AutoManual)
                {
                    return ManualValueSettingViewModel.ForAutoManual(setting, numericViewModel, name, description,
                            attr.ManualDefault);
                }

                return numericViewModel;
            }
            else if (attr.KeyGesture && effectiveType == typeof(string))
            {
                return new KeyGestureSettingViewModel(setting, name, description);
            }

            return new SingleSettingViewModel(setting, name, description);
        }

        /// <summary>
        /// Checks whether a property is a companion that is edited by another setting's preset control.
        /// </summary>
        /// <param name="prop">The property metadata.</param>
        /// <returns>True if the property should be edited by another setting's preset.</returns>
        public static bool IsManualValueCompanion(PropertyInfo prop)
        {
            var declaringType = prop.DeclaringType;
            if (declaringType == null)
            {
                return false;
            }

            // A property is a companion if any public instance sibling names it in
            // ManualValueProperty. Callers can use this to avoid showing it twice.
            return declaringType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Any(sibling => sibling.GetCustomAttribute<AppSettingValueAttribute>()?.ManualValueProperty == prop.Name);
        }

        /// <summary>
        /// Creates the compound preset + companion control for <see cref="AppSettingValueAttribute.ManualValueProperty"/>.
        /// </summary>
        /// <param name="presetSetting">The enum setting that holds the preset choice.</param>
        /// <param name="enumType">The enum type of the preset.</param>
        /// <param name="manualValueProperty">Name of the sibling property that holds the numeric value.</param>
        /// <param name="prop">Property metadata of the preset property.</param>
        /// <param name="owner">The settings instance that owns both properties.</param>
        /// <param name="displayName">Display name of the preset.</param>
        /// <param name="description">Description of the preset.</param>
        /// <param name="modelUnit">Which resistivity model (resistivity or conductivity) the numeric value is shown in.</param>
        private static ISettingViewModel CreatePresetWithManualValue(ISetting presetSetting, Type enumType,
            string manualValueProperty, PropertyInfo prop, ISetting owner, string displayName, string description,
            ModelUnit modelUnit)
        {
            var companion = prop.DeclaringType?.GetProperty(manualValueProperty)
                            ?? throw new ArgumentException(
                                $"{prop.Name} names a manual value property {manualValueProperty} that {prop.DeclaringType?.Name} does not have.");
            // A companion without its own attribute gets a default attribute, so it still yields a
            // numeric editor with default limits.
            var companionAttr = companion.GetCustomAttribute<AppSettingValueAttribute>() ?? new AppSettingValueAttribute();

            var companionSetting = owner.GetSubSetting(companion.Name, companion.PropertyType);
            // The companion is built through the same rules and units as the preset; anything that
            // is not a plain numeric view model, including an AutoManual wrapper, is rejected.
            if (GetViewModel(companionSetting, companionAttr, companion, modelUnit) is not SingleNumericSettingViewModel
                numericVm)
            {
                throw new ArgumentException(
                    $"The manual value property {manualValueProperty} of {prop.Name} must be numeric.");
            }

            return ManualValueSettingViewModel.ForPreset(presetSetting, enumType, companionSetting, numericVm,
                displayName, description, companionAttr.ManualDefault);
        }

        /// <summary>
        /// Binds an Avalonia editor control to an <see cref="ISetting"/> instance using the supplied <see cref="Binding"/>.
        /// Chooses the appropriate target property based on the editor type; ensures <see cref="ObjectConverter"/> is attached when needed.
        /// </summary>
        /// <param name="editor">Control to bind.</param>
        /// <param name="binding">Binding instance providing path, source and mode.</param>
        /// <param name="type">CLR type of the source value.</param>
        private static void BindEditor(Control editor, Binding binding, Type type)
        {
            switch (editor)
            {
                // For a GroupBox the binding drives its active (enabled) state; this is how a
                // category's bool enable property switches the whole group.
                case GroupBox groupBox:
                    groupBox.Bind(GroupBox.IsActiveProperty, binding);
                    break;
                case CheckBox checkBoxEditor:
                    checkBoxEditor.Bind(ToggleButton.IsCheckedProperty, binding);
                    break;
                case TextBox textEditor:
                {
                    // Bind using converter to produce string
                    var tbBinding = new Binding(binding.Path, BindingMode.Default)
                    {
                        Source = binding.Source,
                        Mode = binding.Mode,
                        ConverterCulture = System.Globalization.CultureInfo.InvariantCulture,
                        Converter = ObjectConverter.FromType(type)
                    };
                    textEditor.Bind(TextBox.TextProperty, tbBinding);
                    break;
                }
                case NumericUpDown numericEditor:
                {
                    // NumericUpDown.Value is decimal?, so int, double and float sources are
                    // converted through ObjectConverter, again with the invariant culture.
                    var nuBind = new Binding
                    {
                        Source = binding.Source,
                        Path = binding.Path,
                        Mode = binding.Mode,
                        ConverterCulture = System.Globalization.CultureInfo.InvariantCulture,
                        Converter = ObjectConverter.FromType(type)
                    };
                    numericEditor.Bind(NumericUpDown.ValueProperty, nuBind);
                    break;
                }
                case ColorPicker colorEditor:
                    colorEditor.Bind(ColorPicker.ColorProperty, binding);
                    break;
                case ComboBox comboEditor:
                    // Enum settings are bound by hand through EnumOption items instead of
                    // SelectedItem, because the combo items are option wrappers rather than raw
                    // enum values.
                    if ((Nullable.GetUnderlyingType(type) ?? type).IsEnum
                        && binding.Source is ISetting enumSetting)
                    {
                        // Reuses the option list already assigned by CreateEditorForType, so
                        // SelectedItem is compared against the same instances the combo displays;
                        // the options are only fetched again when ItemsSource is not that list.
                        var enumOptions = comboEditor.ItemsSource
                                         as IReadOnlyList<SettingsLocalization.EnumOption>
                                         ?? SettingsLocalization.GetEnumOptions(type);

                        // Selects the option whose Value equals the setting's value. If no option
                        // matches, the selection is cleared to null rather than left on the
                        // previous item.
                        void SyncSelection()
                        {
                            comboEditor.SelectedItem = enumOptions.FirstOrDefault(
                                option => Equals(option.Value, enumSetting.Value));
                        }

                        SyncSelection();
                        // Writes back only when the chosen option differs from the stored value,
                        // so a programmatic SyncSelection does not echo a redundant write into the
                        // setting.
                        comboEditor.SelectionChanged += (_, _) =>
                        {
                            if (comboEditor.SelectedItem is SettingsLocalization.EnumOption selectedOption
                                && !Equals(enumSetting.Value, selectedOption.Value))
                            {
                                enumSetting.Value = selectedOption.Value;
                            }
                        };
                        // Keeps the combo in step with changes made elsewhere. An empty property
                        // name is treated as "all properties changed" and also resyncs. This
                        // subscription is never removed, so the setting holds a reference to the
                        // combo for as long as the setting lives.
                        enumSetting.PropertyChanged += (_, args) =>
                        {
                            if (string.IsNullOrEmpty(args.PropertyName) || args.PropertyName == nameof(ISetting.Value))
                            {
                                SyncSelection();
                            }
                        };
                    }
                    else
                    {
                        var comboBind = new Binding(binding.Path, BindingMode.Default)
                        {
                            Source = binding.Source,
                            Mode = binding.Mode,
                            ConverterCulture = System.Globalization.CultureInfo.InvariantCulture,
                            Converter = ObjectConverter.FromType(type)
                        };
                        comboEditor.Bind(SelectingItemsControl.SelectedItemProperty, comboBind);
                    }

                    break;
            }
        }
    }
}
