/*
 * Carries an operation's outcome; the static factories set Success and Error, and the generic
 * subclass adds a Value.
 */
namespace LorveVo.Shared;

/// <summary>Outcome of a user operation: Success, or a Spanish Error message to show.</summary>
public class OperationResult
{
    public bool Success { get; protected init; }
    public string? Error { get; protected init; }

    public static OperationResult Ok() => new() { Success = true };
    public static OperationResult Fail(string error) => new() { Success = false, Error = error };
}

public sealed class OperationResult<T> : OperationResult
{
    public T Value { get; private init; } = default!;

    public static OperationResult<T> Ok(T value) => new() { Success = true, Value = value };
    /// <summary>
    /// new hides the base Fail so failures stay typed for the caller; Value is left at its default.
    /// </summary>
    public static new OperationResult<T> Fail(string error) => new() { Success = false, Error = error };
}
