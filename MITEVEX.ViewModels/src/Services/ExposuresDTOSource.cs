/*
 * Mirrors the exposure DTOs pushed by the funnel in a cache keyed by UniqueId, applying each
 * notification inside one batched edit so that subscribers receive one change set per
 * notification.
 */
using DynamicData;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using System.Reactive.Linq;

namespace MITEVEX.ViewModels.Services;

public class ExposuresDTOSource
{
    private readonly SourceCache<SWExposureDTO, int> _sourceCache = new SourceCache<SWExposureDTO, int>((dto) => dto.UniqueId);

    public ExposuresDTOSource(ISWFunnel swFunnel)
    {
        _ = _sourceCache.Connect().Publish().RefCount();

        swFunnel.SubscribeToExposures(SWSubscribeType.TillDisposed, OnExposures);
    }

    private Task OnExposures(SWExposureNotification deltaNotification)
    {
        _sourceCache.Edit((edit) =>
        {
            edit.AddOrUpdate(deltaNotification.AddedOrUpdated);
            // Removals run after the adds, so an id that appears in both lists ends up removed.
            edit.Remove(deltaNotification.Deleted);
        });

        return Task.CompletedTask;
    }

    public ISourceCache<SWExposureDTO, int> Cache => _sourceCache;
}
