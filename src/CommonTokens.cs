/*
 * Shared text tokens.
 */
namespace WelviRo;

public static class CommonTokens
{
    public const string EmptyString = "";
}
