/*
 * Keeps a list of map tile providers, each a name and a URL, in a JSON file under the user's local
 * application data folder. MapProviderManager loads the file when constructed and writes the whole
 * list back after each successful add, edit or removal. An OpenStreetMap entry acts as the
 * default: it cannot be removed or renamed, and it is put back at the front when found missing.
 * MapProviderEntry raises change notifications so data bindings see edits, and GetDefaultProvider
 * picks the provider to start with.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace TEMImager
{

    public static class MapProviders
    {
        public static MapProviderEntry GetDefaultProvider(MapProviderManager manager)
        {
            // Returns whatever sits at index 0, which need not be the OpenStreetMap entry if the
            // file lists another provider first. If the collection is empty, as after a failed
            // first load, it builds a default entry that is not added to the manager.
            if (manager.MapProviders.Count > 0)
            {
                return manager.MapProviders[0];
            }
            else
            {
                return new MapProviderEntry
                {
                    Name = MapProviderManager.DefaultProviderName,
                    Url = MapProviderManager.DefaultProviderUrl,
                    Id = Guid.NewGuid()
                };
            }
        }

        public class MapProviderManager
        {
            public const string DefaultProviderName = "OpenStreetMap";
            public const string DefaultProviderUrl = "https://tile.openstreetmap.org/{z}/{x}/{y}.png";

            public ObservableCollection<MapProviderEntry> MapProviders { get; private set; }
            private readonly string configFilePath;

            public MapProviderManager()
            {
                // The file is LocalApplicationData\TEMImager\mapConfig.json; the folder is created
                // first so SaveMapProviders can write there on first launch.
                string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string appFolder = Path.Combine(appDataPath, "TEMImager");
                configFilePath = Path.Combine(appFolder, "mapConfig.json");

                if (!Directory.Exists(appFolder))
                {
                    Directory.CreateDirectory(appFolder);
                }

                MapProviders = new ObservableCollection<MapProviderEntry>();
                LoadMapProviders();
            }

            public void LoadMapProviders()
            {
                if (File.Exists(configFilePath))
                {
                    try
                    {
                        string jsonString = File.ReadAllText(configFilePath);
                        // A file holding only JSON null deserializes to null, which leaves the
                        // collection as it was.
                        var providers = JsonConvert.DeserializeObject<List<MapProviderEntry>>(jsonString);
                        if (providers != null)
                        {
                            // Clearing first makes a reload replace the list instead of appending
                            // duplicates.
                            MapProviders.Clear();
                            foreach (var provider in providers)
                            {
                                if (provider.Id == Guid.Empty)
                                {
                                    provider.Id = Guid.NewGuid();
                                }

                                MapProviders.Add(provider);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // On a read or parse failure the user sees a message box and the method
                        // returns before EnsureDefaultProviderPresent, so the collection keeps
                        // what it held when the failure hit, possibly nothing.
                        System.Windows.MessageBox.Show($"Failed to load map providers: {ex.Message}", "Error Loading Map Providers", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        return;
                    }
                }
                else
                {
                    // Ensure a default provider exists on first launch.
                    MapProviders.Add(new MapProviderEntry { Name = DefaultProviderName, Url = DefaultProviderUrl });
                    // Writing the file now means the next launch takes the file branch;
                    // EnsureDefaultProviderPresent then finds this entry and saves nothing more.
                    SaveMapProviders();
                }

                EnsureDefaultProviderPresent();
            }

            public void SaveMapProviders()
            {
                try
                {
                    // The collection is written as an indented JSON array of Id, Name and Url;
                    // IsDefault is left out by its JsonIgnore attribute.
                    string jsonString = JsonConvert.SerializeObject(MapProviders, Formatting.Indented);
                    File.WriteAllText(configFilePath, jsonString);
                }
                catch (Exception ex)
                {
                    // Errors are shown, not thrown, so callers carry on and their in-memory change
                    // stays even if the file was not written.
                    System.Windows.MessageBox.Show($"Failed to Save map providers: {ex.Message}", "Error Saving Map Providers", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            }

            public void AddMapProvider(string name, string url)
            {
                // No check is made for empty or duplicate names or URLs; the entry is saved at
                // once.
                MapProviders.Add(new MapProviderEntry { Name = name, Url = url, Id = Guid.NewGuid() });
                SaveMapProviders();
            }

            public bool UpdateMapProvider(MapProviderEntry provider, string newName, string newUrl, out string validationError)
            {
                validationError = null;
                if (provider == null)
                {
                    validationError = "No map provider selected.";
                    return false;
                }

                // The name check is Ordinal while IsDefaultProvider ignores case, so even a change
                // to lower case is refused. The URL is not guarded: once changed, the entry stops
                // matching the default and the next load or removal inserts a new default at index
                // 0.
                if (IsDefaultProvider(provider) && !string.Equals(provider.Name, newName, StringComparison.Ordinal))
                {
                    validationError = "The default OpenStreetMap provider cannot be renamed.";
                    return false;
                }

                provider.Name = newName;
                provider.Url = newUrl;
                SaveMapProviders();
                return true;
            }

            public bool RemoveMapProvider(MapProviderEntry provider, out string validationError)
            {
                validationError = null;
                if (provider == null)
                {
                    validationError = "No map provider selected.";
                    return false;
                }

                if (IsDefaultProvider(provider))
                {
                    validationError = "The default OpenStreetMap provider cannot be removed.";
                    return false;
                }

                // MapProviderEntry does not override Equals, so only the very instance held in the
                // collection is removed; otherwise nothing is saved and false is returned.
                bool removed = MapProviders.Remove(provider);
                if (removed)
                {
                    SaveMapProviders();
                    // Runs after the save so a default missing from the list, for example after
                    // its URL was edited, is restored and saved again.
                    EnsureDefaultProviderPresent();
                }

                return removed;
            }

            private void EnsureDefaultProviderPresent()
            {
                bool hasDefault = MapProviders.Any(p => IsDefaultProvider(p));
                if (!hasDefault)
                {
                    MapProviders.Insert(0, new MapProviderEntry { Name = DefaultProviderName, Url = DefaultProviderUrl, Id = Guid.NewGuid() });
                    SaveMapProviders();
                }
            }

            public static bool IsDefaultProvider(MapProviderEntry provider)
            {
                if (provider == null)
                {
                    return false;
                }

                // Both name and URL must match, ignoring case; an entry named OpenStreetMap with
                // another URL is an ordinary provider that can be renamed or removed.
                return string.Equals(provider.Name, DefaultProviderName, StringComparison.OrdinalIgnoreCase)
                       && string.Equals(provider.Url, DefaultProviderUrl, StringComparison.OrdinalIgnoreCase);
            }
        }

        public class MapProviderEntry : INotifyPropertyChanged
        {
            private Guid id = Guid.NewGuid();
            private string name = string.Empty;
            private string url = string.Empty;

            public Guid Id
            {
                get { return id; }
                set
                {
                    // An empty Guid, for instance read from the JSON file, is replaced by a new
                    // one, so Id is never Guid.Empty.
                    Guid newId = value == Guid.Empty ? Guid.NewGuid() : value;
                    if (id != newId)
                    {
                        id = newId;
                        OnPropertyChanged(nameof(Id));
                    }
                }
            }

            public string Name
            {
                get => name;
                set
                {
                    if (name != value)
                    {
                        name = value;
                        OnPropertyChanged(nameof(Name));
                        // IsDefault is derived from Name and Url, so bindings on it are told to
                        // refresh whenever either one changes.
                        OnPropertyChanged(nameof(IsDefault));
                    }
                }
            }

            public string Url
            {
                get => url;
                set
                {
                    if (url != value)
                    {
                        url = value;
                        OnPropertyChanged(nameof(Url));
                        OnPropertyChanged(nameof(IsDefault));
                    }
                }
            }

            [JsonIgnore]
            public bool IsDefault => MapProviderManager.IsDefaultProvider(this);

            public event PropertyChangedEventHandler PropertyChanged;

            private void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

    }
}
