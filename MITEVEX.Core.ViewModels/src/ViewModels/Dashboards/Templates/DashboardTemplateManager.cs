/*
 * Keeps an in-memory list of dashboard template entries, each with an Id, name, dashboard type and
 * favourite flag, and mirrors it to a JSON index file in a layout folder. Initialize sets the
 * folder and index file name, then merges the file's entries into the list, so call it before
 * saving. Adding or deleting an entry rewrites the whole index. Deleting also removes that
 * template's own layout file. One semaphore makes loads and saves take turns on the index file.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using DynamicData;
using DynamicData.Binding;
using Microsoft.Extensions.Logging;
using MITEVEX.Core.Utilities;
using IOPath = System.IO.Path;

namespace MITEVEX.Core.ViewModels.ViewModels.Dashboards.Templates;

public class DashboardTemplateManager : ViewModelBase
{
    public ReadOnlyObservableCollection<DashboardTemplateViewModelItem> Templates { get; }
    private string _layoutFolderPath = "Layouts";
    /// <summary>
    /// Count of one lets a single load or save touch the index file at a time. Both methods release
    /// it in finally, so a thrown error does not block later calls.
    /// </summary>
    private readonly SemaphoreSlim _templateFileAccessSemaphore = new(1);
    private readonly SourceList<DashboardTemplateViewModelItem> _templates = new();
    public string TemplatesFileName = "";

    public DashboardTemplateManager()
    {
        // Bind keeps the read-only Templates view in step with every add and remove on _templates,
        // so lookups through Templates see the same items.
        _templates.Connect()
         .Bind(out var templates)
         .Subscribe();

        Templates = templates;
    }

    public async Task Initialize(string layoutFolderPath, string templatesFileName)
    {
        _layoutFolderPath = layoutFolderPath;
        TemplatesFileName = templatesFileName;
        await GetNamedLayoutsAsync();
    }

    public async Task<DashboardTemplateViewModelItem> SaveTemplateItem(Guid templateLayoutId, string templateLayoutName, DashboardType templateType)
    {
        // If the Id is already listed, the existing item comes back unchanged and the given name
        // and type are not applied.
        var newTemplateInfo =  GetOrCreateNewTemplateItem(templateLayoutId, templateLayoutName, templateType);
        
        // The entry stays in the list even when the index write fails. The false result is turned
        // into an exception for the caller.
        if (!await SaveTemplatesCollectionToFile())
        {
            throw new IOException("Unable to save the dashboard template index.");
        }

        return newTemplateInfo;
    }

    public async Task DeleteTemplate(Guid? templateLayoutId)
    {
        // A null Id, or an Id not in the list, returns without touching any file.
        if (!templateLayoutId.HasValue) return;

        var template = _templates.Items.Where(template => template.Id == templateLayoutId).FirstOrDefault();

        if(template is null) return;
        
        // The layout file is deleted before the index is rewritten. The save result is not checked
        // here.
        Remove(template);
        await SaveTemplatesCollectionToFile();
    }

    public string? GetLayoutName(Guid layoutId)
    {
        return Templates.FirstOrDefault(template => template.Id == layoutId)?.Name;
    }

    public Guid? GetFavouriteTemplateForNewDashboard(DashboardType dashboardType)
    {
        // If several favourites share the type, the first one in list order wins.
        return Templates.Where(template => template.DashboardType == dashboardType && template.IsFavourite).FirstOrDefault()?.Id;
    }

    private async Task GetNamedLayoutsAsync()
    {
        await _templateFileAccessSemaphore.WaitAsync();
        try
        {
            string filePath = IOPath.Combine(_layoutFolderPath, TemplatesFileName);

            if (!File.Exists(filePath))
            {
                // With no index file yet, the list is left as it is.
                return;
            }

            string jsonString = await File.ReadAllTextAsync(filePath);

            List<DashboardTemplateViewModelItem>? templates = null;
            if (!string.IsNullOrEmpty(jsonString)) 
            {
                // Deserialization runs on the thread pool so the large parse does not run on the
                // caller's thread.
                templates = await Task.Run(() => SWSerializer.Deserialize<List<DashboardTemplateViewModelItem>>(jsonString));
            }
            
            if (templates != null)
            {
                // Entries are merged rather than replaced, so calling Initialize again keeps the
                // current items. An incoming entry whose Id is already present is skipped.
                foreach (var template in templates)
                {
                    // Check if the template already exists before adding, to avoid duplicates
                    if (!_templates.Items.Any(t => t.Id == template.Id))
                    {
                        _templates.Add(template);
                    }
                }
            } 
        }
        catch (Exception ex)
        {
            // Read and parse errors are only logged, so Initialize still completes, leaving the
            // list as it was.
            Logger?.LogError(ex.Message);
        }
        finally
        {
            _templateFileAccessSemaphore.Release();
        }
    }

    public async Task<bool> SaveTemplatesCollectionToFile()
    {
        await _templateFileAccessSemaphore.WaitAsync();
        try
        {
            string filePath = IOPath.Combine(_layoutFolderPath, TemplatesFileName);
            // Templates holds the same items as _templates, so the whole current list is written.
            string jsonString = SWSerializer.Serialize(Templates);
            await File.WriteAllTextAsync(filePath, jsonString);
            return true;
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, "Failed to save templates to file.");
            return false;
        }
        finally 
        {
            _templateFileAccessSemaphore.Release();
        }
    }

    private DashboardTemplateViewModelItem GetOrCreateNewTemplateItem(Guid layoutId, string templateName, DashboardType templateType)
    {
        var existing = Templates.FirstOrDefault(template => template.Id == layoutId);

        if (existing is null)
        {
            var newTemplate = new DashboardTemplateViewModelItem() {Id = layoutId, Name = templateName, DashboardType = templateType};
            _templates.Add(newTemplate);
            return newTemplate;
        }

        return existing;
    }

    private void Remove(DashboardTemplateViewModelItem template)
    {
        _templates.Remove(template);

        // Each template's layout is stored beside the index as "<Id>.json".
        string filePath = IOPath.Combine(_layoutFolderPath, $"{template.Id}.json");
        
        if (File.Exists(filePath))
        {
            File.Delete(filePath);
        }
    }
}
