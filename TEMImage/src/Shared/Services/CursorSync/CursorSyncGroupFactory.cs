using TEMImage.Shared.Contracts.Plotting;

namespace TEMImage.Shared.Services.CursorSync
{
    /// <summary>
    /// Provides the default factory for independently scoped cursor groups within one Avalonia application.
    /// The factory does not own group lifetimes; presenters intentionally remain responsible for detaching.
    /// </summary>
    public sealed class CursorSyncGroupFactory : ICursorSyncGroupFactory
    {
        /// <inheritdoc />
        public ICursorSyncGroup CreateGroup() => new CursorSyncGroup();
    }
}
