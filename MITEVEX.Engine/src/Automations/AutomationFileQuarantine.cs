/*
 * Moves a failed automation file and its log file into a fresh folder under a "FailedToLoad"
 * folder that sits beside the automation file, then returns the new folder's path. Quarantine
 * builds the folder name from the failure time and the automation id. GetUniqueDirectoryPath adds
 * a numeric suffix when that name is already taken. MoveIfPresent moves each file, skipping a path
 * that is blank or does not exist.
 */
using System;
using System.IO;

namespace MITEVEX.Engine.Automations
{
    internal static class AutomationFileQuarantine
    {
        internal const string FailedToLoadDirectoryName = "FailedToLoad";

        internal static string Quarantine(string automationFilePath, string automationLogFilePath, Guid automationId,
            DateTime failedAtUtc)
        {
            var automationDirectory = Path.GetDirectoryName(automationFilePath);
            // A bare file name such as "a.json" has an empty directory part, so the quarantine
            // folder could not be placed beside it.
            if (string.IsNullOrWhiteSpace(automationDirectory))
            {
                throw new ArgumentException("The automation file path must include a directory.", nameof(automationFilePath));
            }

            var quarantineParentDirectory = Path.Combine(automationDirectory, FailedToLoadDirectoryName);
            // CreateDirectory does nothing if the folder already exists, so repeated failures
            // share one parent.
            Directory.CreateDirectory(quarantineParentDirectory);

            // Millisecond timestamp first, then the id, so entries from one automation list in
            // failure order.
            var directoryName = $"{failedAtUtc:yyyyMMdd-HHmmssfff}-{automationId}";

            var quarantineDirectory = GetUniqueDirectoryPath(quarantineParentDirectory, directoryName);
            Directory.CreateDirectory(quarantineDirectory);

            MoveIfPresent(automationFilePath, quarantineDirectory);
            MoveIfPresent(automationLogFilePath, quarantineDirectory);

            return quarantineDirectory;
        }

        private static string GetUniqueDirectoryPath(string parentDirectory, string directoryName)
        {
            var directoryPath = Path.Combine(parentDirectory, directoryName);
            var suffix = 1;
            // If "name" exists this tries "name-1", then "name-2", and so on, returning the first
            // free path.
            while (Directory.Exists(directoryPath))
            {
                directoryPath = Path.Combine(parentDirectory, $"{directoryName}-{suffix}");
                suffix++;
            }

            return directoryPath;
        }

        private static void MoveIfPresent(string sourcePath, string destinationDirectory)
        {
            // A missing log file is normal, so it is skipped rather than treated as an error.
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            {
                return;
            }

            // The file keeps its own name inside the quarantine folder, and the automation file
            // moves before the log.
            File.Move(sourcePath, Path.Combine(destinationDirectory, Path.GetFileName(sourcePath)));
        }
    }
}
