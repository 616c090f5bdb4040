/*
 * Turns an ISetting into editor view models by reflecting over its type and recursing into its
 * public properties until it reaches types that have a value editor, which SettingsEditorGenerator
 * builds. Composite types become group view models. Their children are ordered with unsectioned
 * entries first, then one header plus its entries for each AppSettingSectionAttribute section.
 * Developer-only properties are dropped unless isDeveloper is true, and developer entries that are
 * shown get a construction-sign prefix. The private helpers decide whether a composite renders as
 * a flat compact group instead of a group box.
 */
using Avalonia.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TEMImage.Shared.ApplicationSettings.Attributes;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.ApplicationSettings.Presentation.Interfaces;
using TEMImage.Shared.ApplicationSettings.Presentation.Views;
using TEMImage.Shared.ApplicationSettings.Presentation.ViewModels;
using TEMImage.Shared.Localization.Service;
using TEMImage.Shared.Types;

namespace TEMImage.Shared.ApplicationSettings.Presentation;

public static class SettingToPresentationExtension
{
    /// <summary>
    /// Delegates straight to SettingsEditorGenerator.BuildGroupBox with the setting's own type;
    /// members and ignore are passed through unchanged, including null.
    /// </summary>
    public static Control? GetGroupBox(this ISetting setting, String title, String[] members = null, Boolean isDeveloper = false, String[] ignore = null, Double fontSize = 12, Int32? inputWidth = null)
    {
        return SettingsEditorGenerator.BuildGroupBox(setting, setting.GetSettingType(), isDeveloper, title, members, ignore, fontSize, inputWidth);
    }

    /// <summary>
    /// Builds one editor view for a single attribute-described value; the view model gets no
    /// property info or owner and always uses ModelUnit.Resistivity.
    /// </summary>
    public static BaseSettingView GetSettingView(this ISetting setting, AppSettingValueAttribute attr)
    {
        // The view model binds to the result of CopyToMemory(false), not to setting itself.
        ISetting memorySetting = setting.CopyToMemory(false);
        ISettingViewModel viewModel = SettingsEditorGenerator.GetViewModel(memorySetting, attr, null, ModelUnit.Resistivity, null);
        return ViewLocator.SettingViewCreator.FromViewModel(viewModel);
    }

    /// <summary>
    /// Recursive core: returns null when nothing should be shown, a value editor for supported leaf
    /// types, or a group whose children come from calling this method on each sub-setting with this
    /// setting as owner.
    /// </summary>
    public static ISettingViewModel? GetViewModel(this ISetting setting,
        Boolean isDeveloper, PropertyInfo? propertyInfo = null, ModelUnit modelUnit = ModelUnit.Resistivity, ISetting? owner = null)
    {
        // A property's declared type wins over setting.GetSettingType(), so nested calls classify
        // each child by its declaration.
        Type type = propertyInfo?.PropertyType ?? setting.GetSettingType();

        String displayName = String.Empty;
        String? description = null;
        String? nullableEnabledPropertyName = null;
        // Feature types take their name and description from the type for the given unit; a
        // developer feature type is only labelled, never hidden, unlike a developer property
        // below.
        if (type.IsFeatureSetting())
        {
            displayName = type.GetFeatureDisplayName(modelUnit);
            description = type.GetDescription(modelUnit);
            if (type.IsDeveloperSetting())
            {
                displayName = "🚧 " + displayName;
            }
        }
        else if (propertyInfo != null)
        {
            displayName = propertyInfo.GetDisplayName();
            description = propertyInfo.GetDescription();
            // Names a bool property on this type that switches the group on and off; it is skipped
            // as a child and bound as the group box toggle instead.
            nullableEnabledPropertyName = propertyInfo.GetEnablePropertyName();

            if (propertyInfo.IsDeveloperSetting())
            {
                if (!isDeveloper)
                {
                    return null;
                }
                displayName = "🚧 " + displayName;
            }
        }

        // Properties of editor-supported types go straight to the generator and need
        // AppSettingValueAttribute; a missing attribute throws.
        if (propertyInfo != null && SettingsPresentationSupport.SupportsValueEditor(type))
        {
            AppSettingValueAttribute? valueAttribute = propertyInfo.GetCustomAttribute<AppSettingValueAttribute>()
                ?? throw new ArgumentException("The setting requires a AppSettingValueAttribute, but none was found.");
            return SettingsEditorGenerator.GetViewModel(setting, valueAttribute, propertyInfo, modelUnit, owner);
        }

        if (!type.IsValueType && type != typeof(string))
        {
            // Without property info, only feature and category types may be treated as composites
            // here.
            if (!type.IsFeatureSetting() && !type.IsCategory() && propertyInfo == null)
            {
                throw new ArgumentException("The given setting was not a value type or string or feature setting, but had no property info was given.");
            }

            // List<> properties get no editor and are omitted from the parent.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                return null;
            }

            AppSettingSectionAttribute? ownerSection = type.GetCustomAttribute<AppSettingSectionAttribute>();
            List<(ISettingViewModel viewModel, AppSettingSectionAttribute? section, Type declaringType)> childEntries = new();
            // Interface-typed properties are never shown.
            foreach (PropertyInfo propInfo in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (propInfo.PropertyType.IsInterface)
                {
                    continue;
                }
                if (nullableEnabledPropertyName is not null &&
                    propInfo.Name == nullableEnabledPropertyName &&
                    propInfo.PropertyType == typeof(bool))
                {
                    continue;
                }

                if (SettingsEditorGenerator.IsManualValueCompanion(propInfo))
                {
                    continue;
                }

                // A child whose sub-setting or view model construction throws is skipped without
                // affecting its siblings.
                try
                {
                    ISetting subSetting = setting.GetSubSetting(propInfo.Name, propInfo.PropertyType);
                    ISettingViewModel? subViewModel = subSetting.GetViewModel(isDeveloper, propInfo, modelUnit, setting);

                    if (subViewModel != null)
                    {
                        AppSettingSectionAttribute? propertySection = propInfo.GetCustomAttribute<AppSettingSectionAttribute>();
                        // A property's own section overrides the type-level one; the recorded
                        // declaring type then comes from the property, otherwise the composite
                        // type, and later localizes the section title.
                        AppSettingSectionAttribute? effectiveSection = propertySection ?? ownerSection;
                        Type declaringType = propertySection is not null ? propInfo.DeclaringType! : type;
                        childEntries.Add((subViewModel, effectiveSection, declaringType));
                    }
                }
                catch (Exception)
                {
                }
            }

            // Unsectioned children come first in property order, then each section in first-seen
            // order with its header, e.g. A(none), B(x), C(y), D(x) gives A, header x, B, D,
            // header y, C.
            var settingViewModels = new List<ISettingViewModel>();

            var sectionOrder = new List<String?>();
            var sections = new Dictionary<String, List<(ISettingViewModel viewModel, AppSettingSectionAttribute? section, Type declaringType)>>();

            foreach (var entry in childEntries)
            {
                if (entry.section is null)
                {
                    settingViewModels.Add(entry.viewModel);
                    continue;
                }

                // Sections are keyed by Id, so attributes sharing an Id merge into one section.
                if (!sections.TryGetValue(entry.section.Id, out List<(ISettingViewModel viewModel, AppSettingSectionAttribute? section, Type declaringType)>? sectionItems))
                {
                    sectionItems = new List<(ISettingViewModel viewModel, AppSettingSectionAttribute? section, Type declaringType)>();
                    sections[entry.section.Id] = sectionItems;
                    sectionOrder.Add(entry.section.Id);
                }

                sectionItems.Add(entry);
            }

            foreach (var sectionId in sectionOrder)
            {
                List<(ISettingViewModel viewModel, AppSettingSectionAttribute? section, Type declaringType)> sectionItems = sections[sectionId]!;

                AppSettingSectionAttribute section = sectionItems[0].section!;
                Type sectionDeclaringType = sectionItems[0].declaringType;
                // The first entry's attribute decides the title: an explicit DisplayNameKey is
                // resolved with DisplayName passed along, otherwise it is looked up by declaring
                // type and section Id.
                string sectionTitle = !string.IsNullOrEmpty(section.DisplayNameKey)
                    ? SettingsLocalization.Resolve(section.DisplayNameKey, section.DisplayName)
                    : SettingsLocalization.GetSectionDisplayName(sectionDeclaringType, section.Id, section.DisplayName);

                settingViewModels.Add(new SectionHeaderViewModel(sectionTitle));
                foreach (var sectionItem in sectionItems)
                {
                    settingViewModels.Add(sectionItem.viewModel);
                }
            }

            // A composite with no visible children yields null, so its parent omits it too.
            if (settingViewModels.Count > 0)
            {
                // A category property whose type holds only category properties, each rendered as
                // a group box, is flattened into a headed compact group.
                if (ShouldRenderAsInlineCategoryGroup(type, propertyInfo, settingViewModels))
                {
                    return new GroupedSettingsViewModel(displayName, description, settingViewModels, showHeader: true, useCompactCards: true);
                }

                // At the top level, a feature type whose children are all such compact category
                // groups is shown as a compact group without its own header.
                if (ShouldRenderAsInlineFeatureGroup(type, propertyInfo, settingViewModels))
                {
                    return new GroupedSettingsViewModel(displayName, description, settingViewModels, showHeader: false, useCompactCards: true);
                }

                if (!String.IsNullOrEmpty(nullableEnabledPropertyName))
                {
                    return new GroupBoxSettingsViewModel(
                        displayName, description,
                        setting.GetSubSetting(nullableEnabledPropertyName, typeof(bool)),
                        settingViewModels);
                }
                return new GroupBoxSettingsViewModel(displayName, description, settingViewModels);
            }
            return null;
        }

        // Only value types and strings reach here; unsupported ones yield null, and supported ones
        // without property info throw below.
        if (!SettingsPresentationSupport.SupportsValueEditor(type))
        {
            return null;
        }

        AppSettingValueAttribute? attr = propertyInfo?.GetCustomAttribute<AppSettingValueAttribute>()
            ?? throw new ArgumentException("The setting requires a AppSettingValueAttribute, but none was found.");

        return SettingsEditorGenerator.GetViewModel(setting, attr, propertyInfo, modelUnit, owner);
    }

    private static bool ShouldRenderAsInlineCategoryGroup(
        Type settingType,
        PropertyInfo? propertyInfo,
        IReadOnlyCollection<ISettingViewModel> settingViewModels)
    {
        if (propertyInfo != null &&
            propertyInfo.IsCategorySetting() &&
            HasOnlyCategoryProperties(settingType))
        {
            return settingViewModels.All(vm => vm is GroupBoxSettingsViewModel);
        }

        return false;
    }

    private static bool ShouldRenderAsInlineFeatureGroup(
        Type settingType,
        PropertyInfo? propertyInfo,
        IReadOnlyCollection<ISettingViewModel> settingViewModels)
    {
        if (propertyInfo == null &&
            settingType.IsFeatureSetting() &&
            HasOnlyCategoryProperties(settingType))
        {
            return settingViewModels.All(vm => vm is GroupedSettingsViewModel);
        }

        return false;
    }

    /// <summary>
    /// Interface-typed properties are ignored as in the main loop; a type with no other properties
    /// returns false.
    /// </summary>
    private static bool HasOnlyCategoryProperties(Type settingType)
    {
        List<PropertyInfo> properties = settingType
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(prop => !prop.PropertyType.IsInterface)
            .ToList();

        return properties.Count > 0 && properties.All(prop => prop.IsCategorySetting());
    }
}
