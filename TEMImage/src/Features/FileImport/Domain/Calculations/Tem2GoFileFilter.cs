/*
 * Sorts file paths into merged, transmitter-only and receiver-only groups from their
 * underscore-separated names, then decides what each receiver file is for. A receiver whose
 * directory and base name match a merged file becomes a fallback for it. Any other receiver is
 * selected with the merged files, and its base name is reported. WithoutReceiverFallbacks reruns
 * the selection on the input minus any dropped fallback paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TEMImage.Features.FileImport.Domain.Entities;

namespace TEMImage.Features.FileImport.Domain.Calculations;

public static class Tem2GoFileFilter
{
    public static Tem2GoFileSelection SelectMergedFiles(IEnumerable<string> files)
    {
        var merged = new List<string>();
        var transmitters = new List<string>();
        var receivers = new List<(string Path, string Basename)>();

        foreach (var file in files)
        {
            var classification = Classify(file);
            switch (classification.Kind)
            {
                case FileKind.TransmitterOnly:
                    transmitters.Add(file);
                    break;
                case FileKind.ReceiverOnly:
                    receivers.Add((file, classification.Basename));
                    break;
                default:
                    merged.Add(file);
                    break;
            }
        }

        // Merged files key on their full extension-less name, while receivers key on their name
        // without the Tx/Rx part, so "A_B_Rx" pairs with a merged "A_B" in the same folder.
        var mergedFileKeys = merged
            .Select(file => GetFileKey(file, Path.GetFileNameWithoutExtension(file)))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var effectiveReceivers = receivers
            .Where(receiver => !mergedFileKeys.Contains(GetFileKey(receiver.Path, receiver.Basename)))
            .ToList();
        var receiverFallbacks = receivers
            .Where(receiver => mergedFileKeys.Contains(GetFileKey(receiver.Path, receiver.Basename)))
            .Select(receiver => receiver.Path)
            .ToList();
        // Base names are reported sorted and with duplicates removed, ignoring case, and blank
        // names are left out.
        var skippedReceiverBaseNames = effectiveReceivers
            .Select(receiver => receiver.Basename)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return new Tem2GoFileSelection(
            merged.Concat(effectiveReceivers.Select(receiver => receiver.Path)).ToList(),
            transmitters,
            receiverFallbacks,
            effectiveReceivers.Select(receiver => receiver.Path).ToList(),
            skippedReceiverBaseNames);
    }

    public static Tem2GoFileSelection WithoutReceiverFallbacks(
        IEnumerable<string> files,
        Tem2GoFileSelection selection,
        IEnumerable<string> dropped)
    {
        var droppedFallbacks = selection.ReceiverFallbackFiles
            .Intersect(dropped, StringComparer.Ordinal)
            .ToHashSet(StringComparer.Ordinal);
        // Path matching here is case-sensitive, unlike the case-insensitive key matching. If no
        // dropped path was a fallback, the existing selection is returned as is.
        return droppedFallbacks.Count == 0
            ? selection
            : SelectMergedFiles(files.Where(file => !droppedFallbacks.Contains(file)));
    }

    public static bool IsNamedAsMerged(string file) => Classify(file).Kind == FileKind.Merged;

    private static (string Basename, FileKind Kind) Classify(string file)
    {
        var filename = Path.GetFileNameWithoutExtension(file);
        var parts = filename.Split('_');
        // A name with no underscore is always treated as merged.
        if (parts.Length < 2) return (filename, FileKind.Merged);

        if (parts.Length >= 4)
        {
            // A Tx/Rx tag in the fourth part wins over the suffix: "A_B_C_Rx_7" is a receiver with
            // base "A_B_C".
            var prefixed = StartsWithWord(parts[3], "Tx")
                ? FileKind.TransmitterOnly
                : StartsWithWord(parts[3], "Rx")
                    ? FileKind.ReceiverOnly
                    : FileKind.Merged;
            if (prefixed != FileKind.Merged) return (string.Join('_', parts[..3]), prefixed);
        }

        // The last part must equal Tx or Rx exactly, ignoring case: "A_B_Tx" gives base "A_B", but
        // "A_B_Tx2" counts as merged.
        var suffix = parts[^1];
        var kind = suffix.Equals("Tx", StringComparison.OrdinalIgnoreCase)
            ? FileKind.TransmitterOnly
            : suffix.Equals("Rx", StringComparison.OrdinalIgnoreCase)
                ? FileKind.ReceiverOnly
                : FileKind.Merged;
        if (kind == FileKind.Merged) return (filename, kind);

        return (string.Join('_', parts[..^1]), kind);
    }

    /// <summary>
    /// Matches "Tx" or "Tx-1", but not "Tx1" or "Txa", because the next character must not be a
    /// letter or digit.
    /// </summary>
    private static bool StartsWithWord(string section, string word) =>
        section.StartsWith(word, StringComparison.OrdinalIgnoreCase)
        && (section.Length == word.Length || !char.IsLetterOrDigit(section[word.Length]));

    /// <summary>
    /// The NUL separator stops the directory and the base name from running together into an
    /// ambiguous key.
    /// </summary>
    private static string GetFileKey(string file, string basename) =>
        $"{Path.GetDirectoryName(file) ?? string.Empty}\0{basename}";

    private enum FileKind
    {
        Merged,
        TransmitterOnly,
        ReceiverOnly,
    }
}
