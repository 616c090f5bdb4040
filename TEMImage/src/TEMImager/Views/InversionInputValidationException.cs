/*
 * Exception raised for invalid inversion input, carrying only a message.
 */
using System;

namespace TEMImager.Views
{
    internal sealed class InversionInputValidationException : InvalidOperationException
    {
        public InversionInputValidationException(string message) : base(message) { }
    }
}
