/*
 * Keeps every application setting in one in-memory JSON object, read from a file when the service
 * is built, and hands out typed feature setting wrappers cached under each feature's key. Feature
 * types come from the constructor's registrations and from RegisterFeatureSetting. The non-generic
 * GetFeatureSetting adds default JSON for a missing feature, while the generic one throws. Save
 * and SaveAsync serialize the whole object under one semaphore by writing a temp file and moving
 * it into place. The same registrations drive the Preferences window, and applying a language
 * change there switches the culture and can restart the process.
 */
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

using global::TEMImage.Shared.ApplicationSettings.Attributes;
using global::TEMImage.Shared.ApplicationSettings.Interfaces;
using global::TEMImage.Shared.ApplicationSettings.Converters;
using global::TEMImage.Shared.ApplicationSettings.Exceptions;
using global::TEMImage.Shared.ApplicationSettings.Presentation;
using global::TEMImage.Shared.ApplicationSettings.Presentation.Interfaces;
using global::TEMImage.Shared.ApplicationSettings.Presentation.ViewModels;
using global::TEMImage.Shared.ApplicationSettings.Presentation.Views;
using global::TEMImage.Shared.ApplicationSettings.Settings;

using global::TEMImage.Shared.Localization.Service;
using global::TEMImage.Shared.Localization.Settings;

using global::TEMImage.Shared.Services.Interfaces;

using global::TEMImage.Shared.UI.Pages.Main.Application;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Diagnostics;

namespace TEMImage.Shared.ApplicationSettings.Service;

using System.Collections.Concurrent;
using Avalonia.Controls;

public class ApplicationSettingService : IAppSettings, INotifyPropertyChanged, IJsonSetting
{
    /// <summary>
    /// Path of the settings file; the temp file and the backup names for an unreadable file are
    /// both derived from it.
    /// </summary>
    readonly string _settingsPath;
    /// <summary>
    /// Whole settings document, one top-level key per feature; it starts empty and is replaced by
    /// Load, and Save always writes all of it.
    /// </summary>
    JsonObject _root;

    readonly ILogger<ApplicationSettingService> _logger;
    readonly ILoggerFactory _loggerFactory;
    readonly TimeProvider _timeProvider;
    /// <summary>
    /// Optional collaborators: unless both _localization and _messageDialog are given, the dialog
    /// gets no failure or confirmation callbacks and no restart prompt is shown.
    /// </summary>
    readonly ResxLocalizationService? _localization;
    readonly global::TEMImage.Shared.Services.Interfaces.IMessageDialog? _messageDialog;
    readonly IWorkspacePathPort? _workspacePath;

    /// <summary>
    /// Returns the live root object, so edits made through it are included in the next save.
    /// </summary>
    public JsonNode Node => _root;

    /// <summary>
    /// Checks top-level keys only; a key whose value is JSON null still counts as present.
    /// </summary>
    public bool HasProperty(string setting) => _root.ContainsKey(setting);

    /// <summary>True when the settings file existed and was readable at startup (not a first launch).</summary>
    public bool LoadedExistingFile { get; private set; }

    /// <summary>
    /// Returns new T() when the key is missing, holds JSON null or fails to deserialize; a failure
    /// is logged and swallowed, so a changed member type resets that feature to defaults in memory.
    /// </summary>
    T DeserializeOrDefault<T>(string setting) where T : class, new()
    {
        try
        {
            var node = _root[setting];
            if (node is null) return new T();
            // a file may store `null` or the object can fail when a member type changed — fall back to defaults
            var value = node.Deserialize<T>(_jsonOptions);
            return value ?? new T();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to deserialize setting {SettingName}; falling back to defaults", setting);
            return new T();
        }
    }

    /// <summary>
    /// Reflection counterpart of the generic overload; it needs a public parameterless constructor
    /// for Activator.CreateInstance and reads the key from GetFeatureSettingName.
    /// </summary>
    object DeserializeOrDefault(Type type)
    {
        var name = type.GetFeatureSettingName();
        try
        {
            var node = _root[name];
            if (node is null) return Activator.CreateInstance(type)!;
            return node.Deserialize(type, _jsonOptions) ?? Activator.CreateInstance(type)!;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to deserialize setting {SettingName}; falling back to defaults", name);
            return Activator.CreateInstance(type)!;
        }
    }

    public T PropertyValue<T>(string setting) where T : class, new() =>
        HasProperty(setting) ? DeserializeOrDefault<T>(setting) : new T();

    public object PropertyValue(Type type) =>
        HasProperty(type.GetFeatureSettingName()) ? DeserializeOrDefault(type) : Activator.CreateInstance(type)!;

    /// <summary>
    /// Wrapper cache keyed by Feature(); the factory reads the JSON only on the first request, and
    /// later calls get the same wrapper back.
    /// </summary>
    readonly ConcurrentDictionary<string, object> _settings = [];
    /// <summary>
    /// Single-count semaphore shared by Save and SaveAsync so two writes never interleave on the
    /// same temp file.
    /// </summary>
    readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>Single source of truth for settings JSON (de)serialization.</summary>
    readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        IgnoreReadOnlyProperties = true,
        Converters =
        {
            new AvaloniaColorConverter(),
            new NLogLevelConverter(),
            new JsonStringEnumConverter()
        }
    };

    /// <summary>
    /// The order of this list is the order in which features are considered when the Preferences
    /// categories are built.
    /// </summary>
    readonly List<Type> _registeredFeatures = [];

    public ApplicationSettingService(
        string filePath,
        Microsoft.Extensions.Logging.ILogger<ApplicationSettingService> logger,
        IEnumerable<IRegisterdFeatureSettings> featureSettings,
        ResxLocalizationService? localization = null,
        IMessageDialog? messageDialog = null,
        IWorkspacePathPort? workspacePath = null,
        JsonSerializerOptions? options = null,
        ILoggerFactory? loggerFactory = null,
        TimeProvider? timeProvider = null)
    {
        _logger = logger;
        _loggerFactory = loggerFactory ?? NullLoggerFactory.Instance;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _localization = localization;
        _messageDialog = messageDialog;
        _workspacePath = workspacePath;
        // Supplied options replace the defaults wholesale, so the color, log level and string enum
        // converters apply only if the caller includes them.
        if (options is not null) _jsonOptions = options;
        _settingsPath = filePath;
        // Empty root is the state kept when the file is missing or cannot be read.
        _root = [];

        foreach (var feature in featureSettings)
        {
            var type = feature.GetFeatureType();
            _registeredFeatures.Add(type);
        }

        // Runs synchronously, so the file I/O happens during construction.
        Load();
    }

    /// <summary>
    /// Seeds default JSON for T before the wrapper is created, which keeps a later
    /// GetFeatureSetting&lt;T&gt; from throwing; the seeded node reaches disk only with the next
    /// save.
    /// </summary>
    public IFeatureSettings<T> RegisterFeatureSetting<T>() where T : class, new()
    {
        // Add a feature root to preferences even when the type is also selected for other json files (e.g. project.json)
        if (!_root.ContainsKey(typeof(T).Feature()))
        {
            // On a first launch with no file, the key gets the serialized new T(), and
            // PropertyValue then deserializes that node back into the wrapper's value.
            _root.Add(typeof(T).Feature(),
                JsonSerializer.SerializeToNode(new T(), _jsonOptions));
        }

        if (!_registeredFeatures.Contains(typeof(T)))
        {
            _registeredFeatures.Add(typeof(T));
        }

        // If a wrapper is already cached under this key, that instance is returned and the current
        // JSON is not read again.
        return (IFeatureSettings<T>)_settings.GetOrAdd(typeof(T).Feature(), _ => new FeatureSettings<T>(this,
            PropertyValue<T>(typeof(T).Feature()), _jsonOptions));
    }

    /// <summary>
    /// Unlike RegisterFeatureSetting, this never seeds JSON: it throws
    /// FeatureSettingMissingException when the key is absent, so the feature must be registered
    /// first or already be in the file.
    /// </summary>
    public ISetting<T> GetFeatureSetting<T>() where T : class, new()
    {
        if (_root.ContainsKey(typeof(T).Feature()))
        {
            return (ISetting<T>)_settings.GetOrAdd(typeof(T).Feature(), _ => new FeatureSettings<T>(this,
                PropertyValue<T>(typeof(T).Feature()), _jsonOptions));
        }

        throw new FeatureSettingMissingException(typeof(T).Feature());
    }

    /// <summary>
    /// Builds the Preferences categories from the registered feature settings for the settings dialog.
    /// </summary>
    internal IReadOnlyList<SettingsCategoryViewModel> GetPreferencesCategories(bool developerMode = false)
    {
        var categories = new List<SettingsCategoryViewModel>();
        // Read once and passed to every display name, description and view model built below.
        var unit = SavedModelUnit();

        var renderable = new List<RenderableFeature>();
        foreach (var type in _registeredFeatures)
        {
            // With AppSettingsFeatureAttribute the feature's flags come from the registered type;
            // without it the code falls back to AppSettingsCategoryAttribute on the setting's own
            // type.
            var attr = type.GetCustomAttribute<AppSettingsFeatureAttribute>();
            if (attr?.ExcludeFromPreferences == true)
            {
                _logger.LogDebug(
                    "Skipping settings feature '{Feature}' in Preferences because it is managed by a dedicated UI.",
                    type.Feature());
                continue;
            }

            // The non-generic lookup adds default JSON for a missing feature, so building the
            // categories can add nodes to _root.
            var instance = GetFeatureSetting(type);
            var settingType = instance.GetSettingType();

            string name;
            string? description = null;
            var icon = "⚙️";

            if (attr is not null)
            {
                // Developer-only features are dropped unless developerMode is set; when shown,
                // their name gets the construction prefix.
                if (attr.DeveloperSetting && !developerMode)
                {
                    continue;
                }

                name = settingType.GetFeatureDisplayName(unit);
                description = settingType.GetDescription(unit);
                icon = attr.Icon ?? "⚙️";
                if (attr.DeveloperSetting)
                {
                    name = $"🚧 {name}";
                }
            }
            else
            {
                var catAttr = settingType.GetCustomAttribute<AppSettingsCategoryAttribute>();
                if (catAttr?.DeveloperCategory == true && !developerMode)
                {
                    continue;
                }

                // Without a category attribute the CLR type name is used as the display name.
                name = catAttr?.CategoryName ?? settingType.Name;
                description = catAttr?.Description;
                if (catAttr?.DeveloperCategory == true)
                {
                    name = $"🚧 {name}";
                }
            }

            // Features whose resolved name is null or empty get no category.
            if (string.IsNullOrEmpty(name)) continue;

            renderable.Add(new RenderableFeature(
                Instance: instance,
                Type: settingType,
                Name: name,
                Description: description,
                Icon: icon,
                Attr: attr));
        }

        // Features sharing a PreferencesPage are merged into one category, placed where the first
        // of them appears; later members are skipped by the outer loop.
        var seenPages = new HashSet<string>();
        foreach (var member in renderable)
        {
            var pageKey = member.Attr?.PreferencesPage;
            if (string.IsNullOrEmpty(pageKey))
            {
                var single = BuildCategory(member.Name, member.Description, member.Icon, [member], developerMode, unit);
                if (single is not null) categories.Add(single);
                continue;
            }

            if (!seenPages.Add(pageKey)) continue;

            // Example: members with page orders 2 and 1 give [order 1, order 2], with ties ordered
            // by name; the category icon comes from the first member, pageMembers[0].
            var pageMembers = renderable
                .Where(f => f.Attr?.PreferencesPage == pageKey)
                .OrderBy(f => f.Attr!.PreferencesPageOrder)
                .ThenBy(f => f.Name, StringComparer.Ordinal)
                .ToList();

            // The resource key is built from the page key, and the raw page key is used when no
            // resource matches.
            var displayName = SettingsLocalization.Resolve(
                "Settings_PreferencesPage_" + pageKey + "_DisplayName",
                pageKey);
            var description = SettingsLocalization.ResolveOptional(
                "Settings_PreferencesPage_" + pageKey + "_Description", null);

            var cat = BuildCategory(displayName, description, pageMembers[0].Icon, pageMembers, developerMode, unit);
            if (cat is not null) categories.Add(cat);
        }

        return categories;
    }

    /// <summary>Saved <see cref="ModelUnit"/>; defaults to Resistivity when the settings type is not registered.</summary>
    TEMImage.Shared.Types.ModelUnit SavedModelUnit()
    {
        // Returns early so that reading the unit does not add ModelUnitSettings JSON to _root
        // through the non-generic lookup.
        if (!_registeredFeatures.Contains(typeof(TEMImage.Shared.UI.Settings.ModelUnitSettings)))
        {
            return TEMImage.Shared.Types.ModelUnit.Resistivity;
        }

        // Falls back to Resistivity when the value is not a ModelUnitSettings.
        return (GetFeatureSetting(typeof(TEMImage.Shared.UI.Settings.ModelUnitSettings)).Value
            as TEMImage.Shared.UI.Settings.ModelUnitSettings)?.ModelUnit
            ?? TEMImage.Shared.Types.ModelUnit.Resistivity;
    }

    SettingsCategoryViewModel? BuildCategory(
        string displayName,
        string? description,
        string icon,
        IReadOnlyList<RenderableFeature> members,
        bool developerMode,
        TEMImage.Shared.Types.ModelUnit modelUnit)
    {
        var memberEntries = new List<SettingCategoryMember>();
        var viewModels = new List<ISettingViewModel>();

        foreach (var m in members)
        {
            // Editors bind to a copy; each member entry pairs the stored instance with this
            // working copy for the window's view model.
            var working = m.Instance.CopyToMemory();
            var vm = TEMImage.Shared.ApplicationSettings.Presentation.SettingToPresentationExtension
                .GetViewModel(working, developerMode, modelUnit: modelUnit);
            // A feature with nothing to render is left out; if every member is left out, the
            // method returns null and the caller drops the category.
            if (vm is null)
            {
                _logger.LogDebug(
                    "Skipping settings feature '{Feature}' in Preferences because no renderable settings were generated.",
                    m.Type.Feature());
                continue;
            }

            memberEntries.Add(new SettingCategoryMember(
                m.Instance,
                working,
                m.Attr?.AllowRestoreDefaults ?? false));
            viewModels.Add(vm);
        }

        if (memberEntries.Count == 0)
        {
            return null;
        }

        // Grouped view models are flattened, so a multi-feature page shows one group box of
        // settings instead of nested groups.
        var allSettings = viewModels
            .SelectMany(vm => vm is GroupedSettingsViewModel grouped ? grouped.Settings : [vm])
            .ToList();

        // A single member keeps its own view model; several members are wrapped in a group box
        // titled with the page name.
        ISettingViewModel root = viewModels.Count == 1
            ? viewModels[0]
            : new GroupBoxSettingsViewModel(displayName, description, allSettings);

        // Key gesture collisions are checked within this category's settings only.
        TEMImage.Shared.ApplicationSettings.Presentation.KeyGestureCollisionDetector.Attach(allSettings);

        return new SettingsCategoryViewModel
        {
            DisplayName = displayName,
            Description = description ?? "",
            Icon = icon,
            SettingsViewModel = root,
            Members = memberEntries
        };
    }

    Window CreateSettingsWindow(bool developerMode = false)
    {
        // Categories and their working copies are rebuilt on each call, so the window always
        // starts from the current stored values.
        var categories = GetPreferencesCategories(developerMode);

        var windowViewModel = new SettingsWindowViewModel(
            categories,
            _loggerFactory.CreateLogger<SettingsWindowViewModel>());
        return new SettingsWindow(windowViewModel)
        {
            Title = TEMImage.Lang.Resources.Settings_PreferencesTitle,
            SizeToContent = SizeToContent.Manual
        };
    }

    /// <summary>
    /// Shows the settings dialog with built-in Apply / Discard / Restore defaults.
    /// OK applies and closes, Cancel asks to confirm when there are unapplied changes.
    /// </summary>
    public async Task ShowSettingsDialogAsync(Window owner)
    {
        // Registering first makes sure the language JSON exists; the captured value is the
        // baseline used to detect a language change on apply.
        var previousLanguage = RegisterFeatureSetting<TEMImage.Shared.Localization.Settings.LanguageSettings>().Value.Language;

        var dialog = CreateSettingsWindow();
        if (dialog.DataContext is SettingsWindowViewModel vm)
        {
            // Stores the returned language as the new baseline, so a second Apply with the same
            // language does not prompt again.
            vm.OnApplied = async () => previousLanguage = await OnSettingsAppliedAsync(previousLanguage);
            if (_messageDialog is not null && _localization is not null)
            {
                vm.ApplyFailed = message => _messageDialog.ShowAsync(
                    dialog,
                    _localization["Settings_ApplyFailedTitle"],
                    _localization.GetString("Settings_ApplyFailedMessage", message),
                    _localization["Button_OK"]);
                // Negated because this prompt's confirm choice is labelled Keep editing;
                // discarding goes ahead when that choice is not taken.
                vm.ConfirmDiscard = async () => !await _messageDialog.ShowConfirmAsync(
                    dialog,
                    _localization["Settings_DiscardChangesTitle"],
                    _localization["Settings_DiscardChangesMessage"],
                    _localization["Settings_KeepEditing"],
                    _localization["Settings_DiscardChangesConfirm"]);
                vm.ConfirmRestoreDefaults = () => _messageDialog.ShowConfirmAsync(
                    dialog,
                    _localization["Settings_RestoreDefaultsTitle"],
                    _localization["Settings_RestoreDefaultsMessage"],
                    _localization["Settings_RestoreDefaultsConfirm"],
                    _localization["Settings_KeepEditing"],
                    sizeKey: "Window.Width.Small");
            }
        }

        // Continuations run asynchronously, so code awaiting the close does not run inline inside
        // the Closed handler.
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnClosed(object? sender, EventArgs args)
        {
            // The handler removes itself so the window no longer refers to this closure after
            // closing.
            dialog.Closed -= OnClosed;
            closed.TrySetResult();
        }
        dialog.Closed += OnClosed;
        // Show is non-modal; awaiting the completion source makes the method finish only when the
        // window closes.
        dialog.Show(owner);
        await closed.Task;
    }

    async Task<TEMImage.Shared.Localization.Settings.AppLanguage> OnSettingsAppliedAsync(TEMImage.Shared.Localization.Settings.AppLanguage previousLanguage)
    {
        // Reads the value already stored by the apply, not the dialog's working copy.
        var currentLanguage = GetFeatureSetting<TEMImage.Shared.Localization.Settings.LanguageSettings>().Value.Language;
        if (currentLanguage == previousLanguage)
        {
            // Unchanged language keeps the old baseline and shows no prompt.
            return previousLanguage;
        }

        // Culture is considered committed on OK / Apply (settings are persisted). Cancel/Discard
        // never calls this path.
        if (_localization is not null)
        {
            _localization.CurrentCulture = currentLanguage.ToCultureInfo();
        }

        // Without localization or a dialog there is no prompt, and the old language is returned as
        // the baseline.
        if (_localization is null || _messageDialog is null)
        {
            return previousLanguage;
        }

        var restartNow = await _messageDialog.ShowConfirmAsync(
            _localization["Localization_RestartRequiredTitle"],
            _localization["Localization_RestartRequiredMessage"],
            _localization["Localization_RestartNow"],
            _localization["Localization_RestartLater"]);
        if (restartNow)
        {
            // If the new process cannot start, RestartApplication only logs, and the method still
            // returns the new language.
            RestartApplication();
        }

        return currentLanguage;
    }

    private void RestartApplication()
    {
        // The current executable is started again; with no known path the restart is skipped with
        // a warning.
        var exe = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exe))
        {
            _logger.LogWarning("Cannot restart: ProcessPath is null or empty.");
            return;
        }

        // Skips the first command-line entry, the program path, because the executable is already
        // FileName; the workspace path is appended once, compared ignoring case, so the new
        // instance reopens it.
        var args = Environment.GetCommandLineArgs().Skip(1).ToList();
        var path = _workspacePath?.CurrentPath;
        if (!string.IsNullOrWhiteSpace(path) && !args.Contains(path, StringComparer.OrdinalIgnoreCase))
        {
            args.Add(path);
        }
        var psi = new ProcessStartInfo
        {
            FileName = exe,
            UseShellExecute = true,
            Arguments = string.Join(" ", args.Select(QuoteArgument))
        };

        try
        {
            // A failure here is logged, and the method returns without shutting the application
            // down.
            Process.Start(psi);
            _logger.LogInformation("Restart process started: {Path} {Args}", exe, psi.Arguments);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start restart process.");
            return;
        }

        // Give the OS a moment to register the new process before shutting down.
        System.Threading.Thread.Sleep(100);

        (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }

    /// <summary>
    /// Example: C:\My Data becomes "C:\My Data", a"b becomes "a\"b", and an empty string becomes ""
    /// so it still counts as an argument; other values pass through unchanged.
    /// </summary>
    static string QuoteArgument(string arg)
    {
        if (string.IsNullOrEmpty(arg))
        {
            return "\"\"";
        }

        return arg.IndexOfAny([' ', '\t', '"']) >= 0
            ? "\"" + arg.Replace("\"", "\\\"") + "\""
            : arg;
    }

    // only exposed for testing purposes
    public List<Type> GetRegisteredFeatures() => _registeredFeatures;

    /// <summary>
    /// Three paths: return the cached wrapper, build one from the existing JSON, or seed default
    /// JSON and then build one; unlike the generic overload it never throws for a missing key.
    /// </summary>
    public ISetting GetFeatureSetting(Type featureType)
    {
        if (_settings.TryGetValue(featureType.Feature(), out var setting))
        {
            return (ISetting)setting!;
        }

        if (_root.ContainsKey(featureType.Feature()))
        {
            // FeatureSettings<T> is created through reflection with the arguments (service, value,
            // options), matching the generic constructor call.
            var createdSetting = (ISetting)Activator.CreateInstance(
                typeof(FeatureSettings<>).MakeGenericType(featureType), this, PropertyValue(featureType), _jsonOptions)!;
            _settings.TryAdd(featureType.Feature(), createdSetting);
            return createdSetting;
        }

        _root.Add(featureType.Feature(),
            JsonSerializer.SerializeToNode(Activator.CreateInstance(featureType), _jsonOptions));
        var settingNonGeneric = (ISetting)Activator.CreateInstance(
            typeof(FeatureSettings<>).MakeGenericType(featureType), this, PropertyValue(featureType), _jsonOptions)!;
        _settings.TryAdd(featureType.Feature(), settingNonGeneric);
        return settingNonGeneric;
    }

    /// <summary>
    /// Returns the types, not the names, of the public properties of featureType; developer-only
    /// properties are included only when developer is true.
    /// </summary>
    public List<Type> GetFeatureSettings(Type featureType, bool developer)
    {
        var settings = new List<Type>();
        foreach (var prop in featureType.GetProperties())
        {
            if (!prop.IsDeveloperSetting())
            {
                settings.Add(prop.PropertyType);
            }
            else if (developer)
            {
                settings.Add(prop.PropertyType);
            }
        }

        return settings;
    }

    /// <summary>
    /// A missing file leaves the empty root and LoadedExistingFile false; read or access errors
    /// keep the file in place; any other failure, including a root that is not an object, moves the
    /// file aside.
    /// </summary>
    void Load()
    {
        if (!File.Exists(_settingsPath))
        {
            _logger.LogDebug("No app settings file at {FilePath}; using defaults", _settingsPath);
            return;
        }

        try
        {
            var raw = File.ReadAllText(_settingsPath);
            // A file containing only the literal null gives an empty root while still counting as
            // an existing file.
            _root = JsonNode.Parse(raw)?.AsObject() ?? [];
            LoadedExistingFile = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("Failed to read app settings file {FilePath}; continuing with defaults: {ErrorMessage}", _settingsPath, ex.Message);
            _root = [];
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to parse app settings file {FilePath}; continuing with defaults", _settingsPath);
            _root = [];
            // Moving the file aside means the next save starts a fresh default file instead of
            // overwriting the unreadable content.
            KeepUnreadableSettingsFile();
        }
    }

    // The unreadable file is moved aside; the next save creates a new default file.
    void KeepUnreadableSettingsFile()
    {
        // Failure to move the file is only logged; the unreadable file stays and is replaced on
        // the next save.
        try
        {
            var backupPath = MoveToUnusedBackupPath();

            _logger.LogWarning("Kept the unreadable app settings file as {FilePath}", backupPath);
        }
        catch (Exception renameEx) when (renameEx is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(renameEx, "Could not set the unreadable app settings file {FilePath} aside", _settingsPath);
        }
    }

    // Use a name that does not collide with an existing file; File.Move never overwrites.
    string MoveToUnusedBackupPath()
    {
        // Names are tried as <path>.<timestamp>.corrupt, then <path>.<timestamp>-2.corrupt up to
        // -100, with the time taken from the injected TimeProvider.
        var timestamp = _timeProvider.GetLocalNow().ToString("yyyyMMdd-HHmmssfff");
        var backupStem = $"{_settingsPath}.{timestamp}";
        const int maxAttempts = 100;

        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            var backupPath = attempt == 1 ? backupStem + ".corrupt" : $"{backupStem}-{attempt}.corrupt";
            if (File.Exists(backupPath))
            {
                continue;
            }

            try
            {
                File.Move(_settingsPath, backupPath);
                return backupPath;
            }
            catch (IOException) when (File.Exists(backupPath))
            {
                // Another process claimed this backup name between the check and the move.
                continue;
            }
        }

        // Reached after all 100 names are taken; KeepUnreadableSettingsFile catches this
        // IOException.
        throw new IOException($"No unused backup name for {_settingsPath}");
    }

    /// <summary>
    /// The process id in the name keeps two processes saving the same settings path from sharing
    /// one temp file.
    /// </summary>
    string TempSettingsPath => $"{_settingsPath}.{Environment.ProcessId}.tmp";

    // Write to a temp file and move it into place: the rename replaces the file atomically,
    // so a crash or a write error mid-save never leaves a half-written (hence unparseable) file.
    void WriteSettingsFile(string json)
    {
        try
        {
            File.WriteAllText(TempSettingsPath, json);
            File.Move(TempSettingsPath, _settingsPath, overwrite: true);
        }
        catch
        {
            // On any failure the temp file is removed and the exception rethrown; the existing
            // settings file changes only when the move succeeds.
            DeleteTempSettingsFile();
            throw;
        }
    }

    async Task WriteSettingsFileAsync(string json, CancellationToken ct)
    {
        try
        {
            // Cancellation during the write also ends in the catch, so the temp file is deleted
            // before the OperationCanceledException propagates.
            await File.WriteAllTextAsync(TempSettingsPath, json, ct);
            File.Move(TempSettingsPath, _settingsPath, overwrite: true);
        }
        catch
        {
            DeleteTempSettingsFile();
            throw;
        }
    }

    void DeleteTempSettingsFile()
    {
        try
        {
            File.Delete(TempSettingsPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug(ex, "Could not delete the temporary settings file {FilePath}", TempSettingsPath);
        }
    }

    /// <summary>
    /// Unlike Save, this raises no PropertyChanged and rethrows I/O errors as they are instead of
    /// wrapping them in SettingsSaveException.
    /// </summary>
    public async Task SaveAsync(CancellationToken ct = default)
    {
        // Waiting happens outside the try, so a wait cancelled by ct never releases a semaphore it
        // did not take.
        await _lock.WaitAsync(ct);
        try
        {
            await WriteSettingsFileAsync(_root.ToJsonString(_jsonOptions), ct);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("Failed to save app settings file {FilePath}: {ErrorMessage}", _settingsPath, ex.Message);
            throw;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Returns true with a null node when the key holds JSON null.
    /// </summary>
    public bool TryGetJsonNode(string setting, out JsonNode? node)
    {
        node = null;

        if (_root.ContainsKey(setting))
        {
            node = _root[setting];
            return true;
        }

        return false;
    }

    /// <summary>
    /// Changes only memory; the file is written by the next Save or SaveAsync.
    /// </summary>
    public void SetJsonNode(string setting, JsonNode node)
    {
        _root[setting] = node;
    }

    public void Save(string changedSetting)
    {
        // Blocks the calling thread until any other save finishes.
        _lock.Wait();
        try
        {
            try
            {
                WriteSettingsFile(_root.ToJsonString(_jsonOptions));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning("Failed to save setting {SettingName} to app settings file {FilePath}: {ErrorMessage}", changedSetting, _settingsPath, ex.Message);
                throw new SettingsSaveException(ex);
            }

            // Raised only after a successful write and while the semaphore is still held, so
            // handlers must not call Save or SaveAsync, because SemaphoreSlim is not reentrant.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(changedSetting));
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Lets other code raise the service's event with its own sender and arguments.
    /// </summary>
    public void RaisePropertyChanged(object? sender, PropertyChangedEventArgs args) =>
        PropertyChanged?.Invoke(sender, args);

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Registered type paired with its instance and preferences metadata.</summary>
    readonly record struct RenderableFeature(
        ISetting? Instance,
        Type Type,
        string Name,
        string? Description,
        string Icon,
        AppSettingsFeatureAttribute? Attr);
}
