/*
 * Minimal in-memory ISetting for the sample view models: it stores a value and a name and reports
 * T as its type. Value is untyped, so nothing keeps it a T after assignment, and neither event is
 * raised anywhere in this class.
 */
using System.ComponentModel;
using TEMImage.Shared.ApplicationSettings.Interfaces;

namespace TEMImage.Shared.ApplicationSettings.Presentation.Design;

public class DesignISetting<T> : ISetting
{
    private string _name;
    public DesignISetting(T value, string name = "Design setting")
    {
        Value = value;
        _name = name;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event PropertyChangedEventHandler? ParentChanged;

    public object? Value { get; set; }
    public Type GetSettingType()
    {
        return typeof(T);
    }

    public string GetSettingName()
    {
        return _name;
    }

    /// <summary>
    /// Child tracking, copying and sub-setting lookup are not available on this fake and throw
    /// NotSupportedException.
    /// </summary>
    public void OnChildChanged(object? sender, PropertyChangedEventArgs e)
    {
        throw new NotSupportedException();
    }

    public ISetting CopyToMemory(bool keepParent = false)
    {
        throw new NotSupportedException();
    }

    public ISetting? GetSubSetting(string setting, Type type)
    {
        throw new NotSupportedException();
    }
    
    /// <summary>
    /// Returns false for any original, including null.
    /// </summary>
    public bool HasChanges(ISetting? original)
    {
        return false;
    }
}
