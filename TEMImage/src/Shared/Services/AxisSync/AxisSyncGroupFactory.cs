using TEMImage.Shared.Contracts.Plotting;

namespace TEMImage.Shared.Services.AxisSync
{
    /// <summary>
    /// Provides the default factory for independently scoped axis-view groups within one Avalonia application.
    /// The factory does not own group lifetimes; presenters intentionally remain responsible for detaching.
    /// </summary>
    public sealed class AxisSyncGroupFactory : IAxisSyncGroupFactory
    {
        /// <inheritdoc />
        public IAxisSyncGroup CreateGroup() => new AxisSyncGroup();
    }
}
