/*
 * Hands out axis sync groups through its single CreateGroup method.
 */
namespace TEMImage.Shared.Contracts.Plotting;

public interface IAxisSyncGroupFactory
{
    IAxisSyncGroup CreateGroup();
}
