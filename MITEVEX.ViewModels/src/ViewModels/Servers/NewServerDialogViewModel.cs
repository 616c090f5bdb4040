/*
 * Backs the add-server dialog: it loads region and name-length choices, validates the form and
 * hands creation to a NewServerCreation that can be passed in, so a kept request shows again as a
 * retry of the same request. Open subscribes to that object's events and Close unsubscribes, with
 * _active gating editing, proceeding and refreshing. Asynchronous work captures the owner and
 * dialog token and rechecks them through Current after each await, discarding results once the
 * token is cancelled or the signed-in user changes. ResetOwner closes the dialog and clears all
 * form state for the new user.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MITEVEX.ViewModels.ViewModels.Servers;

public sealed partial class NewServerDialogViewModel : ViewModelBase, IDoWorkDialogContent, ICanProceedDialog
{
	readonly INewDelhiServerManagementClient _client;
	readonly ICredentialsManager _credentials;
	/// <summary>
	/// Set by Open; each async operation captures it and keeps checking that captured token.
	/// </summary>
	CancellationToken _dialogToken;
	/// <summary>
	/// User token bound at construction or by ResetOwner; Current requires it non-null and still
	/// signed in.
	/// </summary>
	int? _owner;
	readonly NewServerCreation _creation;
	/// <summary>
	/// True between Open and Close; it also stops a repeated Open from subscribing twice.
	/// </summary>
	bool _active;

	public ObservableCollection<WebService.Models.NewDelhiRegionChoice> Regions { get; } = [];
	[ObservableProperty, NotifyPropertyChangedFor(nameof(NameHint), nameof(CanEdit), nameof(CanProceed))]
	public partial int MaximumNameLength { get; private set; }

	/// <summary>
	/// Empty while MaximumNameLength is zero, as after construction without options or after
	/// ResetOwner.
	/// </summary>
	public string NameHint => MaximumNameLength <= 0
		? ""
		: $"For its address: 1–{MaximumNameLength} letters, numbers or hyphens. Start and end with a letter or number.";

	[ObservableProperty, NotifyPropertyChangedFor(nameof(CanProceed))]
	string _serverName = "";
	[ObservableProperty, NotifyPropertyChangedFor(nameof(CanProceed))]
	WebService.Models.NewDelhiRegionChoice? _selectedRegion;

	public string? Error => _creation.Error;
	[ObservableProperty] public partial string? ChoicesError { get; private set; }
	public bool IsBusy => IsCreating || IsLoadingChoices;
	[ObservableProperty, NotifyPropertyChangedFor(nameof(IsBusy)), NotifyCanExecuteChangedFor(nameof(RefreshChoicesCommand))]
	public partial bool IsLoadingChoices { get; private set; }
	public bool IsCreating => _creation.IsCreating;
	/// <summary>
	/// Name and region lock while a request is kept, because a retry resends that request and
	/// ignores form edits.
	/// </summary>
	public bool CanEdit => _active && MaximumNameLength > 0 && !IsCreating && _creation.Request is null;
	public string Specification => "m6i.large · 2 vCPU · 8 GiB memory · 20 GiB disk";
	/// <summary>
	/// A kept request can be retried whatever the form holds; otherwise the name must normalize,
	/// fit the maximum and have a region, e.g. with maximum 10 a name normalizing to 11 characters
	/// is refused.
	/// </summary>
	public bool CanProceed => _active && !_dialogToken.IsCancellationRequested && !IsCreating &&
	                          (_creation.Request is not null ||
	                           (WebService.Models.NewDelhiServerProtocol.TryNormalizeName(ServerName, out var name) && name.Length <= MaximumNameLength && SelectedRegion is not null));
	public string YesText => IsCreating ? "Adding…" : _creation.Request is null ? "Add server" : "Retry same request";
	public string CancelText => "Cancel";
	bool CanRefreshChoices => _active && !_dialogToken.IsCancellationRequested && !IsLoadingChoices && !IsCreating;

	[RelayCommand(CanExecute = nameof(CanRefreshChoices))]
	Task RefreshChoices() => LoadChoices(_dialogToken);

	public NewServerDialogViewModel(INewDelhiServerManagementClient client, ICredentialsManager credentials, NewServerCreation? creation = null, WebService.Models.NewDelhiServerOptions? options = null)
	{
		_client = client;
		_credentials = credentials;
		_creation = creation ?? new NewServerCreation(client, credentials);
		// Shows the name of a request kept from an earlier dialog, since that is what a retry will
		// send.
		ServerName = _creation.Request?.Name ?? "";
		_owner = credentials.SignedInUser?.IxnorenToken;
		if(options is not null) SetOptions(options);
	}

	public event EventHandler<WebService.Models.NewDelhiServerInfo>? ServerCreated;
	public event EventHandler? ChoicesChanged;

	public void Open(CancellationToken token)
	{
		_dialogToken = token;
		// Subscribing only when inactive keeps handlers from being attached twice.
		if(!_active)
		{
			_creation.Changed += CreationChanged;
			_creation.ServerCreated += CreationCompleted;
		}
		_active = true;
		NotifyFormState();
	}

	public void Close()
	{
		_active = false;
		_creation.Changed -= CreationChanged;
		_creation.ServerCreated -= CreationCompleted;
		IsLoadingChoices = false;
		NotifyFormState();
	}

	public void ResetOwner()
	{
		// Closing first unsubscribes, so the Changed raised by the creation's reset does not reach
		// this dialog.
		Close();
		_owner = _credentials.SignedInUser?.IxnorenToken;
		_creation.ResetOwner();
		Regions.Clear();
		SelectedRegion = null;
		ServerName = "";
		MaximumNameLength = 0;
		IsLoadingChoices = false;
		ChoicesError = null;
		NotifyFormState();
	}

	/// <summary>
	/// A null owner fails, so nothing loads or creates while signed out.
	/// </summary>
	[SuppressMessage("Major Code Smell", "S2589:Boolean expressions should not be gratuitous", Justification = "The same mutable form state must be rechecked after each asynchronous transition.")]
	bool Current(int? owner, CancellationToken token) => !token.IsCancellationRequested && owner is { } && _owner == owner && _owner == _credentials.SignedInUser?.IxnorenToken;

	void NotifyFormState()
	{
		OnPropertyChanged(nameof(IsCreating));
		OnPropertyChanged(nameof(IsBusy));
		OnPropertyChanged(nameof(Error));
		OnPropertyChanged(nameof(CanEdit));
		OnPropertyChanged(nameof(CanProceed));
		OnPropertyChanged(nameof(YesText));
		RefreshChoicesCommand.NotifyCanExecuteChanged();
	}

	public async Task LoadChoices(CancellationToken token)
	{
		var owner = _owner;
		// A load requested while one is running is ignored, not queued.
		if(IsLoadingChoices || !Current(owner, token)) return;
		IsLoadingChoices = true;
		ChoicesError = null;
		try
		{
			var options = await _client.Options(token);
			// Options arriving after cancellation or a user change are dropped.
			if(!Current(owner, token)) return;
			SetOptions(options);
			ChoicesChanged?.Invoke(this, EventArgs.Empty);
		}
		catch(OperationCanceledException) when(token.IsCancellationRequested) { }
		catch(Exception ex)
		{
			await _creation.LogFailure("Server choices", ex);
			if(Current(owner, token)) ChoicesError = NewServerCreation.ManagementError(ex, "Could not load the server choices. Please retry.");
		}
		finally { if(Current(owner, token)) IsLoadingChoices = false; }
	}

	public async Task<DialogResult> DoYesWork()
	{
		if(!CanProceed) return DialogResult.None;
		var owner = _owner;
		var token = _dialogToken;
		var created = await _creation.Create(ServerName, SelectedRegion?.Region);
		// Cancel is returned if the dialog closed or the owner or token changed during creation,
		// whatever the outcome; otherwise Yes only when a server came back, and None after a
		// failure or a refused call.
		if(!_active || !Current(owner, token)) return DialogResult.Cancel;
		return created is not null ? DialogResult.Yes : DialogResult.None;
	}

	public bool Reconcile(IEnumerable<WebService.Models.NewDelhiServerInfo> inventory) => _creation.Reconcile(inventory);

	void CreationChanged(object? sender, EventArgs args) => NotifyFormState();
	void CreationCompleted(object? sender, WebService.Models.NewDelhiServerInfo server)
	{
		// The creation has already cleared its request, so clearing the name here leaves an
		// editable empty form.
		ServerName = "";
		ServerCreated?.Invoke(this, server);
	}

	void SetOptions(WebService.Models.NewDelhiServerOptions options)
	{
		MaximumNameLength = options.MaximumNameLength;
		// The current selection, or a kept request's region, survives a reload; if that region is
		// no longer offered the first choice is selected, or null when the list is empty.
		var region = SelectedRegion?.Region ?? _creation.Request?.Region;
		Regions.Clear();
		foreach(var choice in options.Regions) Regions.Add(choice);
		SelectedRegion = Regions.FirstOrDefault(choice => choice.Region == region) ?? Regions.FirstOrDefault();
	}
}
