/*
 * Hosts a set of candle-subscription tabs, each backed by its own dependency-injection scope.
 * Adding a tab creates a scope, resolves an InstrumentSelectionService from it, builds the tab
 * with the shared services, and records the tab-to-scope pair so that removing the tab can dispose
 * both. Every add or removal renumbers the tabs from 1 and refreshes whether the close command can
 * run. The constructor opens one tab, the close command is disabled while only one remains, and
 * Dispose tears down all tabs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.ViewModels.DevTools;
using MITEVEX.ViewModels.Services;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;


namespace BriveZa.DevTools.ViewModels;


[DevToolName("Candles")]
public partial class DevToolsCandlesViewModel : DevToolViewModelBase, IDisposable
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ISubWay _subWay;
    private readonly ApiKeyWithExchangeSource _apiKeyWithExchangeSource;
    private readonly DataGridConfigurationManager _dataGridConfigurationManager;


    public DevToolsCandlesViewModel(
        IServiceProvider serviceProvider,
        ISubWay subWay,
        ApiKeyWithExchangeSource apiKeyViewModelProvider,
        DataGridConfigurationManager dataGridConfigurationManager) : base(new DialogSize(1024, 768))
    {
        _serviceProvider = serviceProvider;
        _subWay = subWay;
        _apiKeyWithExchangeSource = apiKeyViewModelProvider;
        _dataGridConfigurationManager = dataGridConfigurationManager;

        AddSubscriptionTab();
    }


    public override bool ShowAsDialog => false;

    [ObservableProperty]
    public partial DevToolsCandlesSubscriptionViewModel? SelectedSubscriptionTab { get; set; }

    public ObservableCollection<DevToolsCandlesSubscriptionViewModel> SubscriptionTabs { get; } = [];

    [RelayCommand]
    private void AddSubscriptionTab()
    {
        // Create a scope for this subscription tab
        var scope = _serviceProvider.CreateScope();
        // Resolving from the new scope instead of the root provider means a scoped registration
        // yields a separate instance for each tab.
        var instrumentSelectionService = scope.ServiceProvider.GetRequiredService<InstrumentSelectionService>();

        DevToolsCandlesSubscriptionViewModel subscriptionTab = new(
            _subWay,
            instrumentSelectionService,
             _apiKeyWithExchangeSource,
             _dataGridConfigurationManager);

        // The scope is not disposed here because it must live as long as the tab;
        // RemoveSubscriptionTab releases it.
        _subscriptionScopes.Add(subscriptionTab, scope);
        SubscriptionTabs.Add(subscriptionTab);
        UpdateTabNumbers();

        SelectedSubscriptionTab = subscriptionTab;
        CloseSelectedSubscriptionTabCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Field initializers run before the constructor body, so this dictionary exists when the
    /// constructor adds the first tab.
    /// </summary>
    private readonly Dictionary<DevToolsCandlesSubscriptionViewModel, IServiceScope> _subscriptionScopes = [];


    [RelayCommand(CanExecute = nameof(CanCloseSelectedSubscriptionTab))]
    private void CloseSelectedSubscriptionTab()
    {
        if (SelectedSubscriptionTab is null)
            return;

        // The index is taken before removal so a neighbour can be selected: with three tabs,
        // closing index 2 leaves two, and Math.Min(2, 1) selects index 1.
        int currentIndex = SubscriptionTabs.IndexOf(SelectedSubscriptionTab);
        RemoveSubscriptionTab(SelectedSubscriptionTab);

        if (SubscriptionTabs.Count > 0)
        {
            SelectedSubscriptionTab = SubscriptionTabs[Math.Min(currentIndex, SubscriptionTabs.Count - 1)];
        }
    }

    private bool CanCloseSelectedSubscriptionTab()
    {
        // Requiring more than one tab keeps at least one tab open through this command; only
        // Dispose removes the last one.
        return SelectedSubscriptionTab is not null && SubscriptionTabs.Count > 1;
    }


    public void Dispose()
    {
        // Dispose every subscription tab and its scope
        while (SubscriptionTabs.Count > 0)
        {
            RemoveSubscriptionTab(SubscriptionTabs[^1]);
        }
    }

    private void RemoveSubscriptionTab(DevToolsCandlesSubscriptionViewModel tab)
    {
        // Removing from the collection first makes a repeat call for the same tab a no-op, so each
        // tab and scope is disposed once.
        if (!SubscriptionTabs.Remove(tab)) return;

        // The finally block still releases the scope if the tab's own Dispose throws.
        try
        {
            tab.Dispose();
        }
        finally
        {
            if (_subscriptionScopes.Remove(tab, out var scope))
            {
                scope.Dispose();
            }
        }

        UpdateTabNumbers();
        CloseSelectedSubscriptionTabCommand.NotifyCanExecuteChanged();
    }

    private void UpdateTabNumbers()
    {
        for (int i = 0; i < SubscriptionTabs.Count; i++)
        {
            SubscriptionTabs[i].SetTabNumber(i + 1);
        }
    }

    /// <summary>
    /// A change of selection alters the CanExecute result, so the close command's state is
    /// refreshed here.
    /// </summary>
    partial void OnSelectedSubscriptionTabChanged(DevToolsCandlesSubscriptionViewModel? value)
    {
        CloseSelectedSubscriptionTabCommand.NotifyCanExecuteChanged();
    }

}
