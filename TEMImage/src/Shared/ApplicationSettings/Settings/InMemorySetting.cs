/*
 * Keeps a setting value in memory and keeps it in step with related settings through three events.
 * A child built with a parent listens to the parent's PropertyChanged and ParentChanged and
 * re-reads its own property from the parent's value. The child's ChildChanged is wired to the
 * parent's OnChildChanged, which writes the child's value into the matching property of the
 * parent's value. Changes travel down as ParentChanged and up as ChildChanged, whose dotted path
 * grows by one name at each level. Equality checks stop a change from echoing back once it returns
 * to where it started.
 */
namespace TEMImage.Shared.ApplicationSettings.Settings;

using System.ComponentModel;
using System.Reflection;
using Interfaces;

public class InMemorySetting<T> : ISetting
{
    private T _value;
    private string _settingName;
    /// <summary>
    /// Parent this setting is bound to, or null for a root; when set, Value changes are also
    /// reported upward.
    /// </summary>
    protected internal ISetting _parent;
    private bool _isNullable;

    public Type GetSettingType() => typeof(T);
    public string GetSettingName() => _settingName;
    /// <summary>
    /// Values that implement ICloneable are cloned and others are passed as they are; with
    /// keepParent the copy subscribes to the same parent's events as a new child.
    /// </summary>
    public ISetting CopyToMemory(bool keepParent) => new InMemorySetting<T>(_value is ICloneable cloneable ? (T)cloneable.Clone() : _value, _settingName, keepParent ? _parent : null);



    /// <summary>
    /// Creates an in-memory setting.
    /// </summary>
    /// <param name="value">The value for the setting</param>
    /// <param name="settingName">The setting name</param>
    /// <param name="parent">An optional parent setting to bind to</param>

    public InMemorySetting(T value, string settingName, ISetting? parent = null)
    {
        _value = value;
        _settingName = settingName;
        _parent = parent;
        // True only for Nullable<> value types such as int?; reference types count as
        // non-nullable, so the Value setter rejects null for them as well.
        _isNullable = Nullable.GetUnderlyingType(typeof(T)) != null;
        if (parent != null)
        {
            // Listening to both parent events lets the child re-read its property whether the
            // parent's own value changed or a change was pushed down from further up.
            parent.ParentChanged += OnParentChanged;
            parent.PropertyChanged += OnParentChanged;
            ChildChanged += parent.OnChildChanged;
        }
    }


    /// <summary>
    /// Occurs when a property value changes.
    /// </summary>
    /// <remarks>This interface member inherits from <see cref="INotifyPropertyChanged"/>.</remarks>
    public event PropertyChangedEventHandler? PropertyChanged;
    public event PropertyChangedEventHandler? ParentChanged;
    public event PropertyChangedEventHandler? ChildChanged;

    protected void OnPropertyChanged()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
    }

    protected void NotifyChild()
    {
        ParentChanged?.Invoke(this, new PropertyChangedEventArgs(_settingName));
    }

    protected void NotifyParent(object? sender, string propertyName)
    {
        ChildChanged?.Invoke(sender, new PropertyChangedEventArgs(string.Join(".", _settingName, propertyName)));
    }

    protected void NotifyParent()
    {
        ChildChanged?.Invoke(this, new PropertyChangedEventArgs(_settingName));
    }




    protected void OnParentChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Own notifications are ignored, and the sender must be a setting whose type has a
        // property with this setting's name; a child named "Port" reads the Port property of the
        // sender's value.
        if (sender == this)
            return;
        if (sender is not ISetting settingWrapper)
            return;
        var property = settingWrapper.GetSettingType().GetProperty(_settingName);
        if (property == null)
            return;
        var newValue = (T?)property.GetValue(settingWrapper.Value);
        // An equal value stops here, which also ends the round trip when a change this setting
        // sent upward comes back down.
        if (Equals(_value, newValue))
            return;
        _value = newValue!;
        OnPropertyChanged();
        // Passes the new value on to this setting's own children.
        NotifyChild();
    }

    /// <summary>
    /// Takes a dotted path relative to this value, walks the intermediate properties by reflection
    /// and writes the sending child's current value into the last one.
    /// </summary>
    public void OnChildChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender == this)
            return;
        if (sender is not ISetting settingWrapper)
            return;
        if (string.IsNullOrEmpty(e.PropertyName))
            return;
        var splittedPath = e.PropertyName.Split('.');
        object? currentValue = _value;
        var settingType = GetSettingType();


        for (var i = 0; i < splittedPath.Length; i++)
        {
            var propertyName = splittedPath[i];
            var property = settingType.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
            if (property == null)
                throw new ArgumentException($"Property {splittedPath[i]} not found in {settingType.Name}");

            if (i == splittedPath.Length - 1)
            {
                property.SetValue(currentValue, settingWrapper.Value);
                // Forwards with the original child still as sender, so each ancestor writes the
                // same leaf value; "Port" arriving at a setting named "Network" is passed on as
                // "Network.Port".
                if (_parent != null)
                    NotifyParent(sender, e.PropertyName);
                OnPropertyChanged();
            }
            else
            {
                currentValue = property.GetValue(currentValue);
                if (currentValue == null)
                    throw new NullReferenceException($"Intermediate property '{propertyName}' is null.");
                settingType = currentValue.GetType();
            }
        }
    }

    public ISetting GetSubSetting(string setting, Type type)
    {
        var property = typeof(T).GetProperty(setting);
        if (property == null)
            throw new ArgumentException($"Property {setting} not found in {typeof(T).Name}");
        // Builds an InMemorySetting of the given type through its three-parameter constructor,
        // starting from the property's current value and bound to this setting, so later edits
        // flow back here.
        return (ISetting)typeof(InMemorySetting<>).MakeGenericType(type).GetConstructors()
            .First(c => c.GetParameters().Length == 3)
            .Invoke([property.GetValue(_value), setting, this]);
    }

    public bool HasChanges(ISetting original) => SettingValueComparer.HasDifferences(_value, original.Value, typeof(T));

    public object? Value
    {
        get => _value;
        set
        {
            if (!_isNullable && value == null)
                throw new ArgumentException($"Cannot set null value to non-nullable type {typeof(T).Name}");
            // Assigning an equal value raises no events.
            if (Equals(_value, (T?)value))
                return;
            _value = (T?)value!;
            // Own listeners are notified first, then children through ParentChanged, then the
            // parent through ChildChanged.
            OnPropertyChanged();
            NotifyChild();
            if(_parent!=null)
                NotifyParent();
        }
    }

}
