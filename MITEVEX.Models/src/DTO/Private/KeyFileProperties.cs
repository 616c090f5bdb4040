using System;

namespace MITEVEX.Models.DTO.Private
{
    /// <summary>
    /// Represents metadata about a .swks key file for settings UI display.
    /// May contain sensitive data (key names and IDs), so should only be
    /// exposed via authenticated/encrypted endpoints.
    /// </summary>
    public class KeyFileProperties
    {
        /// <summary>
        /// This holds the file name only; KeyFileFullPath holds the full location.
        /// </summary>
        public string KeyFileName { get; set; }
        public long KeyFileSizeBytes { get; set; }
        public int ApiKeyCount { get; set; }

        /// <summary>
        /// For display only (tooltips, etc.). E.g. C:\Program Files\StackWallet\Key Files\KeyFile1.swks
        /// </summary>
        public string KeyFileFullPath { get; set; }

        public bool IsPasswordProtected { get; set; }
        public bool IsPCLocked { get; set; }
        public DateTime LastModifiedUtc { get; set; }
        public DateTime CreatedUtc { get; set; }
    }
}
