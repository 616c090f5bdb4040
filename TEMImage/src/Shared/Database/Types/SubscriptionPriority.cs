namespace TEMImage.Shared.Database.Types;

/// <summary>Order in which table-change subscribers are told: caches first, then the rest, the UI last.</summary>
public enum SubscriptionPriority
{
    CacheInvalidation = 0,
    Default = 1,
    UserInterface = 2,
}
