/*
 * Loads a list of API keys into the desktop session once the key file is unlocked. Lighter and
 * Hyperliquid keys of users without the paid-accounts permission go through interactive pre-load
 * checks first. LoadKeysWithChecks calls EnsureKeyFileUnlocked, then indexes the key file's full
 * DTOs by unique id so that plain DTOs can be matched to their secrets. Keys that need no checks
 * start loading as one batch task. Each checked key is handled in turn, with its dialogs awaited
 * inline before its own load task is added, and every task is awaited together at the end.
 * SignBuilderCode and ApproveIntegrator are handed to the sign dialog as callbacks that open a
 * generated URL.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.Models;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.KeyFileManager;

public static class KeyLoaderHelper
{
    public static async Task LoadKeysWithChecks(List<ApiKeyDTO> keys, IApiKeyPreLoadService apiKeyPreLoadService, IKeyFileManager keyFileManager)
    {
        // An empty list returns before any unlock prompt is shown.
        if (keys.Count == 0)
            return;

        // Cancelling the unlock dialog loads nothing, including keys that would have needed no
        // checks.
        if (!await EnsureKeyFileUnlocked(keyFileManager))
            return;

        var fullDtosByUniqueId = GetApiKeyFullDtosByUniqueId(keyFileManager);
        var needsLighterCheck = new List<ApiKeyFullDTO>();
        var loadKeys = new List<ApiKeyDTO>();

        // With no signed-in user the null-conditional yields null, which falls back to false, so
        // the user counts as free.
        bool isFree = !(DesktopServices.Credentials.SignedInUser?.Permissions.Contains(Permission.AccessPaidAccounts) ?? false);

        foreach (var key in keys)
        {
            // A key is checked only if a full DTO with secrets is found for it. A Lighter or
            // Hyperliquid key without one goes into the unchecked batch.
            if ((key.ExchangeName is ExchangeName.Lighter or ExchangeName.Hyperliquid) && isFree && TryGetFullDto(key, fullDtosByUniqueId, out var fullKey))
                needsLighterCheck.Add(fullKey);
            else
                loadKeys.Add(key);
        }

        var tasks = new List<Task>();

        // Load keys that need no checks immediately
        tasks.Add(DesktopServices.Subway.LoadKeys(loadKeys));

        // Handle each Lighter/Hyperliquid key in turn: check, show dialogs inline, then add to tasks
        foreach (var fullKey in needsLighterCheck)
        {
            switch (fullKey.ExchangeName)
            {
                case ExchangeName.Lighter:
                {
                    // A null result counts as supported, so an inconclusive tier check does not
                    // trigger the upgrade dialog.
                    bool lighterAccountTierSupported = await apiKeyPreLoadService.IsLighterAccountTierSupported(fullKey.Id, fullKey.Secret, fullKey.ThirdEntry) ?? true;
                    if (!lighterAccountTierSupported)
                    {
                        var upgradeAccountViewModel = new LighterUpgradeAccountViewModel(
                            apiKeyPreLoadService,
                            fullKey.Id,
                            fullKey.Secret,
                            fullKey.ThirdEntry,
                            fullKey.AccountName);

                        await DesktopServices.WindowDialogService.ShowAsync(new WindowDialogConfig
                        {
                            Content = upgradeAccountViewModel,
                            InitialSize = new DialogSize(460, 500),
                            CancellationToken = upgradeAccountViewModel.CancellationToken
                        }, true);

                        // The dialog reports whether the tier is now supported. If it still isn't,
                        // the builder code check is skipped, but the key is still loaded further
                        // down.
                        lighterAccountTierSupported = upgradeAccountViewModel.IsAccountTierSupported;

                        upgradeAccountViewModel.Dispose();
                    }

                    if (lighterAccountTierSupported)
                    {
                        // For Lighter the query uses ThirdEntry, while the Hyperliquid branch
                        // passes Id.
                        bool? hasSignedBuilderCode = await apiKeyPreLoadService.HasSignedIxnorenBuilderCode(fullKey.Site, fullKey.ExchangeName, fullKey.ThirdEntry);
                        
                        // A null answer counts as signed, so the dialog appears only when the
                        // service explicitly returns false.
                        if (!(hasSignedBuilderCode ?? true))
                        {
                            var signBuilderCodeViewModel = new SignBuilderCodeViewModel(fullKey, ApproveIntegrator, apiKeyPreLoadService);
                            await DesktopServices.WindowDialogService.ShowAsync(new WindowDialogConfig
                            {
                                Content = signBuilderCodeViewModel,
                                InitialSize = new DialogSize(460, 500),
                                CancellationToken = signBuilderCodeViewModel.CancellationToken
                            }, true);

                            signBuilderCodeViewModel.Dispose();
                        }
                    }

                    break;
                }

                case ExchangeName.Hyperliquid:
                {
                    bool? hasSignedBuilderCode = await apiKeyPreLoadService.HasSignedIxnorenBuilderCode(fullKey.Site, fullKey.ExchangeName, fullKey.Id);

                    if (!(hasSignedBuilderCode ?? true))
                    {
                        var signBuilderCodeViewModel = new SignBuilderCodeViewModel(fullKey, SignBuilderCode, apiKeyPreLoadService);
                        await DesktopServices.WindowDialogService.ShowAsync(new WindowDialogConfig
                        {
                            Content = signBuilderCodeViewModel,
                            InitialSize = new DialogSize(460, 500),
                            CancellationToken = signBuilderCodeViewModel.CancellationToken
                        }, true);

                        signBuilderCodeViewModel.Dispose();
                    }

                    break;
                }
            }

            // Every checked key is queued for loading whatever the dialogs returned.
            tasks.Add(DesktopServices.Subway.LoadKey(fullKey));
        }

        await Task.WhenAll(tasks).WithAggregatedExceptions();
    }

    public static async Task<bool> EnsureKeyFileUnlocked(IKeyFileManager keyFileManager)
    {
        // Returns true without prompting when no key file is loaded or it is already validated.
        if (keyFileManager.GetLoadedKeyFileProperties() == null || keyFileManager.Validated)
            return true;

        var passwordInput = new KeyFileSetRemovePasswordViewModel(keyFileManager, false);
        try
        {
            // The same view model is shown again after each wrong password, now with its error
            // flag set. Only a non-OK result leaves the loop with false.
            while (!keyFileManager.Validated)
            {
                var result = await DesktopServices.WindowDialogService.ShowDialog(
                    "Unlock API Key File", passwordInput, "OK", "Cancel");
                if (result != DialogResult.OK)
                    return false;

                if (!keyFileManager.ValidatePassword(passwordInput.PasswordInput ?? ""))
                    passwordInput.ShowError = true;
            }

            return true;
        }
        finally
        {
            // Runs on every exit, including cancel and exceptions, so the view model is always
            // disposed.
            passwordInput.Dispose();
        }
    }

    /// <summary>
    /// Resolves a DTO in order: the cached entry, then the source's lookup by unique id, then a
    /// scan of the key file's full DTOs. An empty id returns null unless a cached key exists.
    /// </summary>
    public static ApiKeyDTO? TryGetApiKeyDto(ApiKeyWithExchangeSource source, string uniqueId, ApiKeyWithExchange? cached = null)
    {
        if (cached?.ApiKey is not null)
            return cached.ApiKey;

        if (string.IsNullOrEmpty(uniqueId))
            return null;

        var optional = source.AllApiKeys.Lookup(uniqueId);
        if (optional.HasValue && optional.Value.ApiKey is not null)
            return optional.Value.ApiKey;

        // This is a linear scan. The result is a full DTO returned as its base type, or null when
        // nothing matches.
        return source.KeyFileManager.GetApiKeyFullDTOs().FirstOrDefault(x => x.UniqueId == uniqueId);
    }

    private static bool TryGetFullDto(ApiKeyDTO key, Dictionary<string, ApiKeyFullDTO> fullDtosByUniqueId, out ApiKeyFullDTO fullKey)
    {
        // A key that already is a full DTO is used directly, with no dictionary lookup.
        if (key is ApiKeyFullDTO directFullKey)
        {
            fullKey = directFullKey;
            return true;
        }

        // When the id is missing, the out value is left as default and false is returned.
        return fullDtosByUniqueId.TryGetValue(key.UniqueId, out fullKey!);
    }

    private static Dictionary<string, ApiKeyFullDTO> GetApiKeyFullDtosByUniqueId(IKeyFileManager keyFileManager)
    {
        var fullDtosByUniqueId = new Dictionary<string, ApiKeyFullDTO>();
        foreach (var fullDto in keyFileManager.GetApiKeyFullDTOs())
            fullDtosByUniqueId.TryAdd(fullDto.UniqueId, fullDto);

        return fullDtosByUniqueId;
    }

    private static async Task SignBuilderCode(ApiKeyFullDTO apiKeyFullDTO, IBranTheBuilder branTheBuilder)
    {
        // The Hyperliquid URL is built from the key id alone; secret and third entry are passed as
        // empty strings.
        var builderApproveUrl = await branTheBuilder.GenerateSignBuilderCodeUrl(
            exchangeName: ExchangeName.Hyperliquid,
            key: apiKeyFullDTO.Id,
            secret: "",
            thirdEntry: ""
        );

        // Without a URL nothing is opened and the method returns quietly.
        if (builderApproveUrl is null)
            return;

        // UseShellExecute makes the operating system open the URL with its default handler.
        Process.Start(new ProcessStartInfo
        {
            FileName = builderApproveUrl,
            UseShellExecute = true
        });
    }

    private static async Task ApproveIntegrator(ApiKeyFullDTO apiKeyFullDTO, IBranTheBuilder branTheBuilder)
    {
        // Lighter approval needs all three credentials, so any missing one ends the call silently.
        if (string.IsNullOrEmpty(apiKeyFullDTO?.Id) || string.IsNullOrEmpty(apiKeyFullDTO?.Secret) || string.IsNullOrEmpty(apiKeyFullDTO?.ThirdEntry))
            return;

        var builderApproveUrl = await branTheBuilder.GenerateSignBuilderCodeUrl(
            exchangeName: ExchangeName.Lighter,
            key: apiKeyFullDTO.Id,
            secret: apiKeyFullDTO.Secret,
            thirdEntry: apiKeyFullDTO.ThirdEntry
        );

        if (builderApproveUrl is null)
            return;

        Process.Start(new ProcessStartInfo
        {
            FileName = builderApproveUrl,
            UseShellExecute = true
        });
    }
}
