/*
 * Texts of the prompt that asks for the field path of a new custom column.
 */
namespace WelviRo;

public static class Header_Strings
{
    public const string PromptFieldPathTitle = "Add column";
    public const string PromptFieldPathMessage = "Field path (e.g. PID.5.1):";
}
