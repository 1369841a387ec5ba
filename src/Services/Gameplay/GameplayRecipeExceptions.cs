/*
 * Defines two exception types: one derived from FormatException that carries a string code, and
 * one that carries a RecipeBindingLoadFailure value.
 */
namespace FCModHub.Services.Gameplay;

public sealed class GameplayReleaseException : FormatException
{
    public string Code { get; }

    public GameplayReleaseException(string code, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Code = code;
    }
}

public sealed class RecipeBindingLoadException : Exception
{
    public RecipeBindingLoadException(RecipeBindingLoadFailure failure, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        // The failure kind is kept separately from the message.
        Failure = failure;
    }

    public RecipeBindingLoadFailure Failure { get; }
}
