using System;

namespace CaltaVia;

/// <summary>
/// A scan-documents failure the page may see: ErrorCode and the Chinese message go into the
/// result; anything else is reported with a generic message.
/// </summary>
internal sealed class ScanDocumentsOperationException : Exception
{
    internal ScanDocumentsOperationException(string errorCode, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        ErrorCode = errorCode;
    }

    internal string ErrorCode { get; }
}

internal enum ScanDocumentsSessionStatus
{
    Authenticated,
    AuthRequired,
    NetworkUnavailable,
    SessionChanged,
}
