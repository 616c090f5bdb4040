/*
 * Setting<T> exposes one node of a shared JSON tree as a typed value that stays linked to that
 * tree. Reading deserializes the node. Writing serializes the new value and either merges it key
 * by key into the existing object or replaces the node in its parent; it then raises
 * PropertyChanged and ParentChanged. Sub-settings wrap child nodes of this node and pass on the
 * same root and options, so edits through them change this setting's JSON too. Missing child nodes
 * are first filled with the defaults of a freshly constructed T.
 */
namespace TEMImage.Shared.ApplicationSettings.Settings
{
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using System.Text.Json;
    using System.Text.Json.Nodes;
    using System.Text.Json.Serialization;
    using Exceptions;
    using Interfaces;

    public partial class Setting<T> : ISetting<T> where T : new()
    {
        /// <summary>
        /// A live view over a JsonNode inside the root document; reads deserialize from the node
        /// and writes change the node in place.
        /// </summary>
        protected readonly JsonSerializerOptions _options;
        /// <summary>
        /// True only when T is a Nullable value type, so a reference type such as string also
        /// counts as non-nullable, and the object-typed Value setter rejects null for it.
        /// </summary>
        protected readonly bool _isNullable;
        protected readonly IAppSettings _root;
        /// <summary>
        /// Not readonly because a whole-node replacement in the Value setter must re-point it at
        /// the node now held by the parent.
        /// </summary>
        protected JsonNode _value;
        protected string _setting;
        /// <summary>
        /// Value types are read with GetValue, which expects a JSON value node. Value types and
        /// arrays always take the replace path in the setter.
        /// </summary>
        protected bool _isValueType;
        protected bool _isArrayType;

        public Setting(IAppSettings root, JsonNode value, string setting, JsonSerializerOptions? options = null)
        {
            _options = options ?? JsonSerializerOptions.Default;
            _root = root;

            _value = value;
            _setting = setting;
            _isNullable = Nullable.GetUnderlyingType(typeof(T)) != null;
            _isValueType = typeof(T).IsValueType;
            _isArrayType = typeof(T).IsArray;
        }

        public T? Value
        {
            get
            {
                if (_isValueType)
                    return _value.GetValue<T>();
                // Types that are not value types are deserialized from the node with the stored
                // options.
                return JsonSerializer.Deserialize<T>(_value, _options);
            }
            set
            {
                var node = JsonSerializer.SerializeToNode(value, _options)!;
                // Objects are merged key by key, so keys that are present in the JSON but absent
                // from T survive.
                if (!_isValueType && !_isArrayType && _value is JsonObject currentObject && node is JsonObject newObject)
                {
                    // DeepClone is needed because newNode still belongs to newObject, and a node
                    // can have only one parent. Example: current {"A":1,"X":5} merged with {"A":2}
                    // gives {"A":2,"X":5}.
                    foreach (var (key, newNode) in newObject)
                        currentObject[key] = newNode?.DeepClone();
                }
                else
                {
                    // The parent is captured first because ReplaceWith detaches the old node,
                    // which leaves it with no parent.
                    var parent = _value.Parent;
                    var oldNode = _value;
                    // ReplaceWith leaves _value detached, so the new node is looked up again in
                    // the parent under this setting's name.
                    _value.ReplaceWith(node);
                    if (parent != null)
                    {
                        _value = parent[_setting]!;
                    }
                    // Keys from the old object missing in the new one are copied back, so unknown
                    // JSON keys are not lost.
                    if (!_isValueType && !_isArrayType && oldNode is JsonObject && _value is JsonObject)
                        foreach (var (key, _) in oldNode.AsObject())
                        {
                            if (!_value.AsObject().ContainsKey(key))
                                _value.AsObject().Add(key, oldNode[key].DeepClone());
                        }
                }
                // Listeners get PropertyChanged("Value") first, then ParentChanged with the same
                // name, after the tree has been updated.
                OnPropertyChanged(nameof(Value));
                ParentChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
            }
        }

        public string GetSettingName() => _setting;

        /// <summary>
        /// keepParent is ignored; the copy is always parentless.
        /// </summary>
        public ISetting CopyToMemory(bool keepParent) => new InMemorySetting<T>(Value!, _setting);

        /// <summary>
        /// Compares the value read now with the other setting's value, using T as the type for the
        /// comparison.
        /// </summary>
        public bool HasChanges(ISetting original)
        {
            return SettingValueComparer.HasDifferences(Value, original.Value, typeof(T));

        }

        ISettingReader<TSub> ISettingReader<T>.GetSubSetting<TSub>(string setting) => GetSubSetting<TSub>(setting);
        public ISetting<TSub> GetSubSetting<TSub>(string setting) where TSub : new()
        {
            var prop = typeof(T).GetProperty(setting);
            if (prop == null)
                throw new ArgumentException($"Property {setting} not found in {typeof(T).Name}");
            if (prop.PropertyType != typeof(TSub))
                throw new ArgumentException($"Cannot convert Property {setting} of type {prop.PropertyType.Name} to {typeof(TSub).Name}");

            // AsObject throws when this node is not a JSON object, so sub-settings exist only for
            // object-valued settings.
            if (_value.AsObject().ContainsKey(setting))
            {

                // The child node is shared and not copied, so writes through the sub-setting land
                // in this setting's JSON.
                return new Setting<TSub>(_root, _value[setting]!, setting, _options);
            }
            else
            {
                // A missing sub-node is seeded from the default value of a freshly constructed T.
                var newOne = new T();
                _value[setting] = JsonSerializer.SerializeToNode(prop.GetValue(newOne), prop.PropertyType, _options);
                return new Setting<TSub>(_root, _value[setting]!, setting, _options);
            }
        }
        object? ISetting.Value
        {
            get => Value;
            set
            {
                // Throws ArgumentNullException here, whereas the other setting types throw
                // ArgumentException for the same case.
                if (!_isNullable && value == null)
                    throw new ArgumentNullException(nameof(value));
                Value = (T?)value;
            }
        }

        public Type GetSettingType() => typeof(T);
        /// <summary>
        /// Unlike the generic overload, this one does not check that the property's type equals
        /// type.
        /// </summary>
        public ISetting GetSubSetting(string setting, Type type)
        {
            var prop = typeof(T).GetProperty(setting);
            if (prop == null)
                throw new ArgumentException($"Property {setting} not found in {typeof(T).Name}");

            if (_value.AsObject().ContainsKey(setting))
            {

                // The constructor is picked by its four parameters (root, node, setting name,
                // options) and built for the requested type.
                return (ISetting)typeof(Setting<>).MakeGenericType(type).GetConstructors().First(c => c.GetParameters().Length == 4).Invoke([_root, _value[setting]!, setting, _options]);
            }
            else
            {
                var newOne = new T();
                // The default is serialized using the caller's type, not the property's declared
                // type.
                _value[setting] = JsonSerializer.SerializeToNode(prop.GetValue(newOne), type, _options);
                return (ISetting)typeof(Setting<>).MakeGenericType(type).GetConstructors().First(c => c.GetParameters().Length == 4).Invoke([_root, _value[setting]!, setting, _options]);
            }
        }

        public ISetting<T> Modify(Func<T, T> modifier)
        {
            // The new value goes through the Value setter once, so one merge or replace happens
            // and one pair of events is raised.
            Value = modifier(Value!);
            return this;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        public event PropertyChangedEventHandler? ParentChanged;
        public event PropertyChangedEventHandler? ChildChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Returns false and raises nothing when the default equality comparer finds the values
        /// equal. Otherwise it stores the value and raises PropertyChanged under the caller's
        /// member name.
        /// </summary>
        protected bool SetField<TField>(ref TField field, TField value,
            [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<TField>.Default.Equals(field, value))
                return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

    }
}
