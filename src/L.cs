/*
 * Texts of the structured edit commands, looked up by dotted key; an unknown key comes back as
 * itself.
 */
namespace WelviRo;

public static class L
{
    private static readonly Dictionary<string, string> Texts = new()
    {
        ["msg.segment_delete"] = "Delete segment",
        ["msg.msh_delete_forbidden"] = "The MSH segment cannot be deleted.",
        ["msg.msh_duplicate_forbidden"] = "The MSH segment cannot be duplicated.",
        ["msg.msh_duplicate_forbidden_title"] = "Duplicate segment",
        ["msg.field_edit"] = "Edit field",
        ["msg.path_parse_failed_edit_body"] = "The field path could not be read, so the field cannot be edited.",
        ["prefix.update"] = "Updating ",
        ["status.suffix.all_messages"] = " in all messages...",
        ["status.suffix.selected_message"] = " in the selected message...",
    };

    public static string T(string key) => Texts.TryGetValue(key, out var text) ? text : key;
}
