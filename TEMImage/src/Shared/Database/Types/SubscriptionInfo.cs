/*
 * Immutable record pairing a subscription priority with a source string.
 */
namespace TEMImage.Shared.Database.Types;

public sealed record SubscriptionInfo( SubscriptionPriority Priority, string Source );
