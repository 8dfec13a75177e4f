/*
 * The program's short lookup of its own readable texts by key, as the planner's analysis log
 * reads them; the texts themselves live in Loc.
 */
namespace WelviRo;

public partial class App
{
    internal static string s(string key) => Loc.Str(key);
}
