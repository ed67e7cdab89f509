namespace Shared.Base.Exceptions;

/// <summary>
/// A peer refused an operation it was asked for.
/// </summary>
public class OperationFailedException(string message) : Exception(message);
