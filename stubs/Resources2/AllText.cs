// Stand-in for the program's hidden texts looked up by key: their real text is not in the sources.
// Each lookup returns its own key, so no text is written here.
namespace Resources2;

public static class AllText
{
    public static string Message(string key) => key;
}
