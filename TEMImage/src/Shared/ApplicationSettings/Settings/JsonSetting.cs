/*
 * Exposes one named entry of a JSON settings tree as a typed value, reading and writing the JSON
 * node that the parent setting holds under this setting's name. Each read deserializes that node,
 * and the value given at construction is returned when the node is missing or cannot be
 * deserialized. A write either serializes the whole value (scalars, strings, enums, collections
 * and similar types) or, for objects, compares the new value with the current one property by
 * property and rewrites only the changed JSON entries. It then asks the parent to save and raises
 * change events. Sub-settings use this setting as their parent, so dotted paths grow by one name
 * at each level on the way up, and parent events are filtered down to paths that start with this
 * name. If saving throws SettingsSaveException, the previous JSON is put back.
 */
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using TEMImage.Shared.ApplicationSettings.Exceptions;
using TEMImage.Shared.ApplicationSettings.Interfaces;

namespace TEMImage.Shared.ApplicationSettings.Settings;

public partial class JsonSetting<T> : IJsonSetting
{
    /// <summary>
    /// Serializer options used for every read and write and handed on to sub-settings;
    /// JsonSerializerOptions.Default when none are given.
    /// </summary>
    private readonly JsonSerializerOptions _options;
    /// <summary>
    /// Owner of the JSON node; each read and write of this setting's node goes through it, keyed by
    /// this setting's name.
    /// </summary>
    private readonly IJsonSetting _parent;
    /// <summary>
    /// Fallback returned by the getter when there is no JSON node or deserialization fails; the
    /// setter never updates it.
    /// </summary>
    private T _value;
    /// <summary>
    /// Key of this setting in the parent's node and the first segment of every path this setting
    /// reports upward.
    /// </summary>
    private string _setting;
    /// <summary>
    /// True only for Nullable&lt;&gt; value types; reference types count as non-nullable for the
    /// null checks.
    /// </summary>
    private bool _isNullable;
    /// <summary>
    /// Primitives, strings, enums, decimals, DateTimes, nullable value types, arrays and any
    /// IEnumerable are read as a single JSON value instead of being deserialized as an object.
    /// </summary>
    private readonly bool _notObject = typeof(T).IsPrimitive ||
                                      typeof(T).IsEnum ||
                                      typeof(T) == typeof(decimal) ||
                                      typeof(T) == typeof(DateTime) ||
                                      Nullable.GetUnderlyingType(typeof(T)) != null ||
                                      typeof(T) == typeof(string) ||
                                      typeof(T).IsArray ||
                                      typeof(IEnumerable).IsAssignableFrom(typeof(T));

    public JsonSetting(IJsonSetting parent, string setting, T value, JsonSerializerOptions? options = null)
    {
        _options = options ?? JsonSerializerOptions.Default;
        _value = value;
        _parent = parent;
        _isNullable = Nullable.GetUnderlyingType(typeof(T)) != null;
        // Both handlers listen to the parent's PropertyChanged; OnParentChanged also runs
        // OnPropertyChanged and then re-raises the event as this setting's ParentChanged.
        _parent.PropertyChanged += OnPropertyChanged;
        _parent.PropertyChanged += OnParentChanged;
        _setting = setting;
    }


    /// <summary>
    /// Gets or sets the value for the jsonSetting. Use PropertyValue for Subproperties.
    /// </summary>
    /// <exception cref="JsonException"></exception>
    /// <exception cref="NullReferenceException"></exception>
    /// <exception cref="SettingsSaveException"></exception>
    /// <exception cref="ArgumentException"></exception>
    public T? Value
    {
        // Each read deserializes the current JSON, so reference types come back as a new object
        // every time; any deserialization error is swallowed and the fallback value is returned.
        get
        {
            if (TryGetJsonNode(out var node))
            {
                try
                {
                    return JsonSerializer.Deserialize<T>(node, _options);
                }
                catch
                {
                    return _value;
                }
            }
            else
            {
                return _value;
            }
        }
        set
        {
            // Deep copy of the current node, kept so the JSON can be restored if saving fails;
            // null when there is no node yet.
            JsonNode? backup = TryGetJsonNode(out var node) ? node?.DeepClone() : null;
            var changedPropertyList = new List<string>();
            var type = GetSettingType();
            // Whole-value types are written only when they differ from the current Value; an int
            // setting going from 3 to 5 is serialized as one node. Objects go through the
            // per-property comparison instead.
            if (_notObject && !Equals(value, Value))
            {
                SetJsonNode(JsonSerializer.SerializeToNode(value, type, _options));
                changedPropertyList.Add(_setting);
            }
            else if (!_notObject && !HasNoSubSettings(type))
                changedPropertyList = UpdatePropertiesRecursively(type, value, Value, string.Empty);
            // When no entry changed, nothing is saved and no event is raised.
            if (changedPropertyList.Any())
                try
                {
                    Save(changedPropertyList);
                }
                catch (SettingsSaveException)
                {
                    // Restores the JSON from before this assignment, then rethrows so the caller
                    // still sees the failed save.
                    SetJsonNode(backup);
                    throw;
                }
        }
    }

    /// <summary>
    /// True for primitives, strings, arrays and any IEnumerable; the setter compares properties one
    /// by one only when this is false.
    /// </summary>
    private static bool HasNoSubSettings(Type type)
    {
        if (type.IsPrimitive || (type == typeof(string)))
            return true;
        if (type.IsArray)
            return true;
        if (typeof(IEnumerable).IsAssignableFrom(type))
            return true;
        return false;
    }
    /// <summary>
    /// Checks if the node contains a setting.
    /// </summary>
    /// <param name="setting">The setting</param>
    /// <param name="node">The node which contains the setting.</param>
    /// <returns>True if the setting is found.</returns>
    public bool TryGetJsonNode(string setting, out JsonNode? node)
    {
        node = null;
        // Returns false when this setting has no node or the key is absent; the node must be a
        // JSON object, because AsObject throws for arrays and scalars.
        if (_parent.TryGetJsonNode(_setting, out node) && node!.AsObject().ContainsKey(setting))
        {
            node = node[setting];
            return true;
        }
        return false;
    }

    public bool TryGetJsonNode(out JsonNode? node)
    {
        // Looks up this setting's own node in the parent under its name.
        return _parent.TryGetJsonNode(_setting, out node);
    }

    public void SetJsonNode(string setting, JsonNode value)
    {
        // Writes into the existing node in place; when there is none, a new object holding only
        // this key is stored in the parent.
        if(TryGetJsonNode(out var node))
        {
            node![setting] = value;
        }
        else
        {
            _parent.SetJsonNode(_setting, new JsonObject { { setting, value } });
        }
    }

    public void SetJsonNode(JsonNode value)
    {
        // Replaces this setting's whole node in the parent.
        _parent.SetJsonNode(_setting, value);
    }


    /// <summary>
    /// Gets a property from the setting object. Use for subproperties.
    /// </summary>
    /// <param name="setting">The subproperty to access</param>
    /// <param name="type">The type of the subproperty</param>
    /// <exception cref="ArgumentException">Thrown when the property can't be accessed from the type or the property has different type.</exception>
    public object? PropertyValue(string setting, Type type)
    {
        var thisType = GetSettingType();
        var prop = thisType.GetProperty(setting);
        if (prop == null)
            throw new ArgumentException($"Property {setting} not found in {thisType.Name}");
        // The property is read from a freshly deserialized Value.
        return prop.GetValue(Value);
    }

    /// <summary>
    /// Gets a property from the setting object. Use for subproperties.
    /// </summary>
    /// <param name="setting">The subproperty to access</param>
    /// <typeparam name="TProperty">The type of the subproperty</typeparam>
    /// <exception cref="ArgumentException">Thrown when the property can't be accessed from the type or the property has different type.</exception>
    public TProperty? PropertyValue<TProperty>(string setting)
    {
        var thisType = GetSettingType();
        var prop = thisType.GetProperty(setting);
        if (prop == null)
            throw new ArgumentException($"Property {setting} not found in {thisType.Name}");
        // An exact type match is required, so an int? property requested as int is rejected.
        if (prop.PropertyType != typeof(TProperty))
            throw new ArgumentException($"Cannot convert Property {setting} of type {prop.PropertyType.Name} to {typeof(TProperty).Name}");
        return (TProperty?)prop.GetValue(Value);
    }
    public void Save(string changedSetting)
    {
        // Paths are made relative to the parent; "Port" changed in a setting named "Network"
        // becomes "Network.Port".
        var changedPath = _setting + "." + changedSetting;
        _parent.Save(changedPath);
        NotifyChange(changedPath);
    }


    private void Save(List<string> changedSettings)
    {
        // The parent is asked to save once, with the first changed path, while each changed path
        // still gets its own notification.
        _parent.Save(_setting + "." + changedSettings[0]);
        foreach (var changed in changedSettings)
        {
            var fullPath = _setting + "." + changed;

            NotifyChange(fullPath);
        }
    }

    /// <summary>
    /// Raises Value on this setting, then hands the full path to the parent so it can travel
    /// further up with this setting as sender.
    /// </summary>
    private void NotifyChange(string fullPath)
    {

        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
        _parent.RaisePropertyChanged(this, new PropertyChangedEventArgs(fullPath));
    }


    /// <summary>
    /// Called by children: re-raises their event here unchanged, then forwards it upward with this
    /// name in front, so "Network.Port" inside "App" goes on as "App.Network.Port". An empty name
    /// forwards just this setting's name.
    /// </summary>
    public void RaisePropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        PropertyChanged?.Invoke(sender, args);
        var path = string.IsNullOrEmpty(args.PropertyName) ? _setting : _setting + "." + args.PropertyName;
        _parent.RaisePropertyChanged(sender, new PropertyChangedEventArgs(path));
    }

    public string GetSettingName()
    {
        return _setting;
    }

    public ISetting CopyToMemory(bool keepParent)
    {
        var value = Value;
        // The copy never has a parent, whatever keepParent says; ICloneable values are cloned and
        // others are passed as they are.
        return new InMemorySetting<T>(value is ICloneable cloneable ? (T)cloneable.Clone() : value, _setting);
    }

    public bool HasChanges(ISetting original)
    {
        return SettingValueComparer.HasDifferences(Value, original.Value, typeof(T));
    }
    ISettingReader<TSub> ISettingReader<T>.GetSubSetting<TSub>(string setting)
    {
        return GetSubSetting<TSub>(setting);
    }

    public ISetting<TSub> GetSubSetting<TSub>(string setting) where TSub : new()
    {
        var prop = typeof(T).GetProperty(setting);
        if (prop == null)
            throw new ArgumentException($"Property {setting} not found in {typeof(T).Name}");
        if (prop.PropertyType != typeof(TSub))
            throw new ArgumentException($"Cannot convert Property {setting} of type {prop.PropertyType.Name} to {typeof(TSub).Name}");
        // The child is bound to this setting as its parent and gets the property's current value
        // as its fallback.
        return new JsonSetting<TSub>(this, setting, this.PropertyValue<TSub>(setting), _options);
    }
    object? ISetting.Value
    {
        get => Value;
        set
        {
            // Null is refused unless T is a Nullable<> value type; a value of another type fails
            // the cast with InvalidCastException.
            if (!_isNullable && value == null)
                throw new ArgumentException($"Cannot set null value to non-nullable type {typeof(T).Name}");
            Value = (T?)value;
        }
    }

    public Type GetSettingType() => typeof(T);
    public ISetting GetSubSetting(string setting, Type type)
    {
        var prop = typeof(T).GetProperty(setting);
        if (prop == null)
            throw new ArgumentException($"Property {setting} not found in {typeof(T).Name}");
        if (prop.PropertyType != type)
            throw new ArgumentException($"Property {setting} is of type {prop.PropertyType.Name} but expected {type.Name}");
        // Builds the generic child through its four-parameter constructor with the same arguments
        // that GetSubSetting<TSub> uses.
        return (ISetting)typeof(JsonSetting<>).MakeGenericType(type).GetConstructors()
            .First(c => c.GetParameters().Length == 4)
            .Invoke([this, setting, PropertyValue(setting, type), _options]);
    }

    public ISetting<T> Modify(Func<T, T> modifier)
    {
        // The assignment goes through the setter, which may already save the changed entries.
        Value = modifier(Value!);
        // Then the whole value, read back from the JSON, is written as one node and saved under a
        // path ending in "Value". This happens even when the setter found nothing changed; this
        // setting is returned for chaining.
        SetJsonNode(JsonSerializer.SerializeToNode(Value, typeof(T), _options)!);
        Save("Value");
        return this;
    }


    public event PropertyChangedEventHandler? PropertyChanged;
    public event PropertyChangedEventHandler? ParentChanged;
    public event PropertyChangedEventHandler? ChildChanged;


    /// <summary>
    /// Keeps only parent events for this setting's name or paths below it; a match raises Value
    /// and, for a deeper path, a second event named by the remaining sub-path with the original
    /// sender.
    /// </summary>
    protected void OnPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == null)
            return;
        if (IsRelevantChange(args.PropertyName))
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
            var subPath = ExtractSubPath(args.PropertyName);
            if (!string.IsNullOrEmpty(subPath))
                PropertyChanged?.Invoke(sender, new PropertyChangedEventArgs(subPath));
        }
    }

    protected void OnParentChanged(object? sender, PropertyChangedEventArgs args)
    {
        OnPropertyChanged(sender, args);
        ParentChanged?.Invoke(sender, args);
    }

    private bool IsRelevantChange(string propertyPath)
    {
        // The trailing dot keeps a setting named "Net" from matching "Network.Port".
        return propertyPath == _setting || propertyPath.StartsWith(_setting + ".");
    }

    private string ExtractSubPath(string propertyPath)
    {
        if (propertyPath == _setting)
            return string.Empty;
        // With the name "Network", "Network.Port.Value" yields "Port.Value".
        return propertyPath.StartsWith(_setting + ".")
            ? propertyPath.Substring(_setting.Length + 1)
            : string.Empty;
    }


    /// <summary>
    /// Recursively updates properties of a JSON setting object based on changes detected
    /// between a new object and the current value of the setting.
    /// </summary>
    /// <param name="type">The .NET type of the object being processed.</param>
    /// <param name="newObject">The new object containing updated values.</param>
    /// <param name="currentObject">The current object for comparison against the new object's values.</param>
    /// <param name="path">The JSON path to the current object within the setting's structure.</param>
    /// <returns>A list of JSON paths that were updated due to detected changes.</returns>
    private List<string> UpdatePropertiesRecursively(Type type, object? newObject, object? currentObject, string path)
    {
        var changedList = new List<string>();
        
        var properties = type.GetProperties();

        // The T null check runs at every level, but nested calls happen only after both nested
        // objects are found non-null, so in practice it can only fail at the top.
        if (!_isNullable && newObject == null)
            throw new ArgumentNullException(nameof(newObject));
        if (!_isNullable && currentObject == null)
            throw new ArgumentNullException(nameof(currentObject));

        foreach (var property in properties)
        {
            // Properties marked JsonIgnore are removed from the JSON, and counted as changed only
            // if something was actually removed.
            if (property.IsDefined(typeof(JsonIgnoreAttribute), true))
            {
                var ignoredSetting = string.IsNullOrEmpty(path) ? property.Name : path + "." + property.Name;
                if (RemoveJsonNodeByPath(ignoredSetting))
                    changedList.Add(ignoredSetting);
                continue;
            }

            var newValue = property.GetValue(newObject);
            var currentValue = property.GetValue(currentObject);
            var settingPath = string.IsNullOrEmpty(path) ? property.Name : path + "." + property.Name;

            // Wenn beide null sind, nichts ändern
            if (newValue == null && currentValue == null)
                continue;

            // Wenn einer null ist, hat sich der Wert geändert
            if (newValue == null || currentValue == null)
            {
                // When only one side is null, the serialized new value is written, which leaves a
                // null entry when the new value is null.
                SetJsonNodeByPath(settingPath, JsonSerializer.SerializeToNode(newValue, property.PropertyType, _options));
                changedList.Add(settingPath);
                continue;
            }

            // Einfache Typen direkt vergleichen
            if (property.PropertyType.IsPrimitive ||
                property.PropertyType == typeof(string) ||
                property.PropertyType == typeof(DateTime))
            {
                if (!Equals(newValue, currentValue))
                {
                    SetJsonNodeByPath(settingPath, JsonSerializer.SerializeToNode(newValue, property.PropertyType, _options));
                    changedList.Add(settingPath);
                }
            }
            // Arrays und Collections
            else if (typeof(IEnumerable).IsAssignableFrom(property.PropertyType) &&
                     property.PropertyType != typeof(string))
            {
                // Collections are compared element by element in order and, when they differ, are
                // rewritten as a whole rather than per element.
                if (!AreEnumerablesEqual(newValue as IEnumerable, currentValue as IEnumerable))
                {
                    SetJsonNodeByPath(settingPath,
                        JsonSerializer.SerializeToNode(newValue, property.PropertyType, _options));
                    changedList.Add(settingPath);
                }
            }
            // Komplexe Objekte rekursiv vergleichen
            else if (property.PropertyType.IsClass)
            {
                // Nested class objects recurse with the longer path, so a changed Port inside
                // Network yields "Network.Port"; only leaf paths are recorded.
                var subnodeList =
                    UpdatePropertiesRecursively(property.PropertyType, newValue, currentValue, settingPath);
                if (subnodeList.Any())
                    changedList.AddRange(subnodeList);
            }
            // Fallback für andere Typen
            else
            {
                // Other value types, such as enums, decimals, nullable values and structs, are
                // compared with Equals and written as a whole.
                if (!Equals(newValue, currentValue))
                {
                    SetJsonNodeByPath(settingPath,
                        JsonSerializer.SerializeToNode(newValue, property.PropertyType, _options));
                    changedList.Add(settingPath);
                }
            }
        }
        
        return changedList;
    }

    /// <summary>
    /// Setzt einen JsonNode in der Node-Struktur über einen Pfad mit Punkt-Notation.
    /// </summary>
    private void SetJsonNodeByPath(string path, JsonNode value)
    {
        // A single-segment path goes through SetJsonNode, which also creates this setting's node
        // when it is missing.
        var parts = path.Split('.');
        if (parts.Length == 1)
        {
            SetJsonNode(path,value);
            return;
        }
        
        // With no node for this setting, an empty object is created first.
        if (!TryGetJsonNode(out _))
            SetJsonNode(new JsonObject());
        // Walks the dotted path, replacing missing or JSON-null intermediate entries with empty
        // objects, then stores the leaf.
        if (TryGetJsonNode(out var currentNode))
        {
            for (int i = 0; i < parts.Length - 1; i++)
            {
                if (currentNode[parts[i]] == null)
                {
                    currentNode[parts[i]] = new JsonObject();
                }
                currentNode = currentNode[parts[i]];
            }
            
            currentNode![parts[^1]] = value;
        }
    }
    
    /// <summary>
    /// Entfernt einen JsonNode aus der Node-Struktur über einen Pfad mit Punkt-Notation.
    /// </summary>
    
    private bool RemoveJsonNodeByPath(string path)
    {
        // Leaves everything unchanged and returns false when this setting has no object node, an
        // intermediate segment is not an object, or the last key is absent.
        if(!TryGetJsonNode(out var node)|| node is not JsonObject jsonObject)
            return false;
        
        var parts = path.Split('.');
        var currentNode = jsonObject;
        
        // Navigiere zum Parent-Objekt
        for (int i = 0; i < parts.Length - 1; i++)
        {
            if (currentNode[parts[i]] is not JsonObject nextNode)
                return false; // Pfad existiert nicht
            currentNode = nextNode;
        }
        
        // Entferne den letzten Teil
        if (!currentNode.ContainsKey(parts[^1]))
            return false; // Schlüssel existiert nicht
            
        currentNode.Remove(parts[^1]);
        return true;
    }
    
    /// <summary>
    /// Vergleicht zwei Werte rekursiv und gibt true zurück, wenn sie gleich sind.
    /// </summary>
    private static bool AreValuesEqual(object? newValue, object? currentValue, Type propertyType)
    {
        // Beide null
        if (newValue == null && currentValue == null)
            return true;
            
        // Einer ist null
        if (newValue == null || currentValue == null)
            return false;
        
        // Einfache Typen
        if (propertyType.IsPrimitive || propertyType == typeof(string) || propertyType == typeof(DateTime))
        {
            return Equals(newValue, currentValue);
        }
        
        // Arrays und Collections
        if (typeof(IEnumerable).IsAssignableFrom(propertyType) && propertyType != typeof(string))
        {
            return AreEnumerablesEqual(newValue as IEnumerable, currentValue as IEnumerable);
        }
        
        // Komplexe Objekte
        if (propertyType.IsClass && propertyType != typeof(string))
        {
            // Complex objects are compared through all their public properties, recursing back
            // into this method.
            return AreComplexObjectsEqual(newValue, currentValue, propertyType);
        }
        
        // Fallback
        return Equals(newValue, currentValue);
    }
    
    /// <summary>
    /// Vergleicht zwei Enumerables rekursiv.
    /// </summary>
    private static bool AreEnumerablesEqual(IEnumerable? enum1, IEnumerable? enum2)
    {
        // Order matters, so [1, 2] and [2, 1] differ; a null argument makes Cast throw.
        var list1 = enum1.Cast<object>().ToList();
        var list2 = enum2.Cast<object>().ToList();
        
        if (list1.Count != list2.Count)
            return false;
            
        for (int i = 0; i < list1.Count; i++)
        {
            var item1 = list1[i];
            var item2 = list2[i];
            
            if (item1 == null && item2 == null)
                continue;
                
            if (item1 == null || item2 == null)
                return false;
            
            // The runtime type of the first element decides how a pair is compared: class
            // instances are compared by their properties, while value types and strings use
            // Equals.
            var itemType = item1.GetType();
            
            // Für komplexe Typen rekursiv vergleichen
            if (!itemType.IsPrimitive && itemType != typeof(string) && !itemType.IsValueType)
            {
                if (!AreValuesEqual(item1, item2, itemType))
                    return false;
            }
            else
            {
                if (!Equals(item1, item2))
                    return false;
            }
        }
        
        return true;
    }
    
    /// <summary>
    /// Vergleicht komplexe Objekte anhand ihrer Properties.
    /// </summary>
    private static bool AreComplexObjectsEqual(object obj1, object obj2, Type type)
    {
        // Uses the given type's public properties, so properties that exist only on a derived
        // runtime type are not compared.
        var properties = type.GetProperties();
        
        foreach (var property in properties)
        {
            var value1 = property.GetValue(obj1);
            var value2 = property.GetValue(obj2);
            
            if (!AreValuesEqual(value1, value2, property.PropertyType))
                return false;
        }
        
        return true;
    }
}
