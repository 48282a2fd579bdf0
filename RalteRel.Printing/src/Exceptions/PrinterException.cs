namespace RalteRel.Printing.Exceptions;

/// <summary>
/// A printer could not be reached or did not take the data; the message says which printer and why.
/// </summary>
public sealed class PrinterException(string message, Exception? innerException = null)
    : Exception(message, innerException);
