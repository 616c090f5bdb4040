using MITEVEX.Models.Interfaces;

namespace MITEVEX.Models.EngineModels;

/// <summary>
/// Static helpers for working with the NodeIds tag on queue items and DTOs.
/// The tag is a tiny string of node ids separated by <see cref="Separator"/>.
/// Each stamping node appends its id, so the producing node is the FIRST id.
///
/// A message is "local" when its NodeIds tag contains exactly one id which
/// equals the consuming node's id.
/// </summary>
public static class NodeIdHelper
{
    /// <summary>The separator that joins node ids in a NodeIds tag.</summary>
    public const char Separator = '~';

    /// <summary>
    /// Append a node id to a tag string, producing the new tag. If the
    /// existing tag is null or empty, the result is just the node id.
    /// Does not mutate the input; returns a new string.
    /// </summary>
    public static string Append(string nodeIds, int nodeId)
    {
        // An empty tag gives just the id, with no leading separator; Append("3~7", 9) gives
        // "3~7~9".
        if (string.IsNullOrEmpty(nodeIds)) return nodeId.ToString();
        return nodeIds + Separator + nodeId;
    }

    /// <summary>
    /// Convenience: stamp the given DTO with this node's id. The DTO is
    /// returned so the caller can chain the call in-line before publishing.
    /// </summary>
    public static T Stamp<T>(this T item, int nodeId) where T : IHasNodeId
    {
        // This changes the item itself. Ids are appended without deduplication, so a node that
        // stamps twice appears twice.
        item.NodeIds = Append(item.NodeIds, nodeId);
        return item;
    }

    /// <summary>
    /// True when the given tag's only id is the consuming node's own id.
    /// </summary>
    public static bool IsLocal(string nodeIds, int localNodeId)
    {
        // An unstamped tag is never local. A tag with two or more ids never equals a single id, so
        // it is not local.
        if (string.IsNullOrEmpty(nodeIds)) return false;
        // Single-id check — cheaper than splitting the whole string.
        return nodeIds == localNodeId.ToString();
    }

    /// <summary>True if the item's tag — as a string — is exactly the given local node id.</summary>
    public static bool IsLocal(IHasNodeId item, int localNodeId)
    {
        // A null item counts as unstamped and so is not local.
        return IsLocal(item?.NodeIds, localNodeId);
    }

    /// <summary>
    /// True if the given tag carries at least one entry (i.e. something has stamped it). Items with
    /// NodeIds == null or empty are "unstamped".
    /// </summary>
    public static bool IsStamped(string nodeIds)
    {
        return !string.IsNullOrEmpty(nodeIds);
    }

    /// <summary>True if the item's tag is non-empty.</summary>
    public static bool IsStamped(IHasNodeId item)
    {
        // A null item counts as unstamped.
        return IsStamped(item?.NodeIds);
    }

    /// <summary>
    /// Split the tag into its component node ids (in publication order).
    /// Empty array when the tag is null / empty.
    /// </summary>
    public static string[] GetNodeIds(string nodeIds)
    {
        if (string.IsNullOrEmpty(nodeIds)) return System.Array.Empty<string>();
        // Split keeps empty entries, so "3~~7" yields three ids with an empty middle one.
        return nodeIds.Split(Separator);
    }

    /// <summary>
    /// The first id in the tag — i.e. the node where this message originated.
    /// Returns null when the tag is empty.
    /// </summary>
    public static string GetProducingNodeId(string nodeIds)
    {
        var ids = GetNodeIds(nodeIds);
        return ids.Length > 0 ? ids[0] : null;
    }

    /// <summary>True when the given node id appears anywhere in the tag.</summary>
    public static bool WasSeenBy(string nodeIds, int nodeId)
    {
        // Ids are compared as strings, so "07" in a tag does not match node 7.
        var target = nodeId.ToString();
        var ids = GetNodeIds(nodeIds);
        for (var i = 0; i < ids.Length; i++)
            if (ids[i] == target) return true;
        return false;
    }
}
