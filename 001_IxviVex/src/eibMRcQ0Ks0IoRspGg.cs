// Stand-in for the code's hidden-string table: the real one decodes strings kept out of the
// reader's sight. This stand-in decodes nothing and returns String.Empty for every index.
namespace eibMRcQ0Ks0IoRspGg
{
    internal static class e4C95TCrIaf4yGe7oL
    {
        internal static string e6ehhpDAp(int index)
        {
            return string.Empty;
        }
    }
}
