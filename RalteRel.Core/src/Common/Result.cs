namespace RalteRel.Core.Common;

/// <summary>Success, or the errors that explain a refusal.</summary>
public class Result
{
    public bool Success { get; protected init; }
    public IReadOnlyList<string> Errors { get; protected init; } = [];

    public static Result Ok() => new() { Success = true };
    public static Result Fail(string error) => new() { Errors = [error] };
    public static Result Fail(IEnumerable<string> errors) => new() { Errors = errors.ToList() };
}

/// <summary>A <see cref="Result"/> that carries a value on success.</summary>
public sealed class Result<T> : Result
{
    public T? Value { get; private init; }

    public static Result<T> Ok(T value) => new() { Success = true, Value = value };
    public static new Result<T> Fail(string error) => new() { Errors = [error] };
    public static new Result<T> Fail(IEnumerable<string> errors) => new() { Errors = errors.ToList() };
}
