/*
 * Hands out cursor sync groups through its single CreateGroup method.
 */
namespace TEMImage.Shared.Contracts.Plotting;

public interface ICursorSyncGroupFactory
{
    ICursorSyncGroup CreateGroup();
}
