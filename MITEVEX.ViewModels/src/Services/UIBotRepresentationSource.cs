/*
 * Mirrors the bot manager's change events into a DynamicData cache of bot representations keyed by
 * BotGuid. Each change message is applied in a fixed order: display adds, display changes and
 * display removals, then archive adds, archive changes, and archived removals or deletions.
 * Whenever an entry is replaced or removed, the old representation is disposed first, so only live
 * objects stay in the cache. Update lets a representation push itself back into the cache until it
 * is disposed.
 */
using DynamicData;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Models.DTO.Algo.Bots;
using MITEVEX.Models.Interfaces.Algos.Bots;
using MITEVEX.Models.EngineModels;
using MITEVEX.Utilities;

namespace MITEVEX.ViewModels.Services
{
    public class UIBotRepresentationSource
    {
        private readonly SourceCache<Models.UIBotRepresentation, Guid> _sourceCache = new(x => x.BotGuid);
        private readonly IBotFather _botFather;

        public UIBotRepresentationSource(IBotFather botFather)
        {
            _botFather = botFather;
            _botFather.SubscribeToBotsChanged(SWSubscribeType.Publish, BotsChanged);
        }

        public ISourceCache<Models.UIBotRepresentation, Guid> Cache => _sourceCache;

        public void Update(Models.UIBotRepresentation bot)
        {
            if (!bot.IsDisposed)
            {
                _sourceCache.AddOrUpdate(bot);
            }
        }

        private Task BotsChanged(BotsChangedDTO changed)
        {
            AddOrUpdate(changed.DisplayAdded);
            AddOrUpdate(changed.DisplayChanged);
            Remove(changed.DisplayRemoved);
            AddOrUpdate(changed.ArchiveAdded);
            AddOrUpdate(changed.ArchivedChanged);
            RemoveKeys(changed.ArchivedRemovedAndDeleted);

            return Task.CompletedTask;
        }

        private void AddOrUpdate(List<BotOverviewDTO>? overviews)
        {
            if (overviews == null)
            {
                return;
            }

            foreach (var overview in overviews)
            {
                var botGuid = overview.BotInfo.BotGuid;

                // An existing entry for the same bot is disposed before a new representation
                // replaces it.
                if (_sourceCache.Lookup(botGuid) is { HasValue: true } search)
                {
                    search.Value.Dispose();
                }

                // The session bot is optional. When the bot manager has no session for the guid,
                // the representation is built with null.
                var bot = _botFather.TryGetSessionBot(botGuid, out var value) ? value : null;

                _sourceCache.AddOrUpdate(new Models.UIBotRepresentation(overview, bot, this));
            }
        }

        private void Remove(List<BotOverviewDTO>? overviews)
        {
            if (overviews == null)
            {
                return;
            }

            foreach (var overview in overviews)
            {
                RemoveKey(overview.BotInfo.BotGuid);
            }
        }

        private void RemoveKeys(List<Guid>? botGuids)
        {
            if (botGuids == null)
            {
                return;
            }

            foreach (var botGuid in botGuids)
            {
                RemoveKey(botGuid);
            }
        }

        /// <summary>
        /// Disposes the cached representation, if there is one, and then removes the key. Removing
        /// a key that is not present does nothing.
        /// </summary>
        private void RemoveKey(Guid botGuid)
        {
            if (_sourceCache.Lookup(botGuid) is { HasValue: true } search)
            {
                search.Value.Dispose();
            }

            _sourceCache.RemoveKey(botGuid);
        }
    }
}
