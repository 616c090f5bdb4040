/*
 * Immutable result of a license check, holding validity, mode, message, an optional expiry date
 * and optional grace days. The constructor is private, so instances come only from Valid, Invalid
 * or With.
 */
using System;

namespace TEMImager.Managers
{
    public sealed class LicenseValidationResult
    {
        private LicenseValidationResult(
            bool isValid,
            LicenseMode mode,
            string message,
            DateTime? expiryDate,
            int? graceDaysRemaining)
        {
            IsValid = isValid;
            Mode = mode;
            Message = message;
            ExpiryDate = expiryDate;
            GraceDaysRemaining = graceDaysRemaining;
        }

        public bool IsValid { get; }
        public LicenseMode Mode { get; }
        public string Message { get; }
        public DateTime? ExpiryDate { get; }
        public int? GraceDaysRemaining { get; }

        /// <summary>
        /// Null keeps the current value for isValid, mode and message. Expiry and grace days also
        /// need their replace flag because null is itself a valid new value: With(expiryDate: null,
        /// replaceExpiryDate: true) clears the expiry, while a date passed with the flag left false
        /// is ignored.
        /// </summary>
        public LicenseValidationResult With(
            bool? isValid = null,
            LicenseMode? mode = null,
            string? message = null,
            DateTime? expiryDate = null,
            bool replaceExpiryDate = false,
            int? graceDaysRemaining = null,
            bool replaceGraceDaysRemaining = false)
        {
            return new LicenseValidationResult(
                isValid ?? IsValid,
                mode ?? Mode,
                message ?? Message,
                replaceExpiryDate ? expiryDate : ExpiryDate,
                replaceGraceDaysRemaining ? graceDaysRemaining : GraceDaysRemaining);
        }

        public static LicenseValidationResult Valid(
            LicenseMode mode,
            string message,
            DateTime? expiryDate = null,
            int? graceDaysRemaining = null)
            => new LicenseValidationResult(true, mode, message, expiryDate, graceDaysRemaining);

        /// <summary>
        /// Takes the same fields as Valid but sets IsValid to false, so a failed check can still
        /// report its mode, expiry and grace days.
        /// </summary>
        public static LicenseValidationResult Invalid(
            LicenseMode mode,
            string message,
            DateTime? expiryDate = null,
            int? graceDaysRemaining = null)
            => new LicenseValidationResult(false, mode, message, expiryDate, graceDaysRemaining);
    }
}
