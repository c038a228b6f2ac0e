// Stand-in for the code's hidden-string table: the real one decodes strings kept out of the
// reader's sight. This stand-in decodes nothing and returns String.Empty for every index.
namespace IxviVex
{
    internal static class HiddenStrings
    {
        internal static string Get(int index)
        {
            return string.Empty;
        }
    }
}
