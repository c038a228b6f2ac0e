// Stand-in for the code's hidden-string table (Strings.Get): the real one decodes strings kept out of the
// reader's sight. This stand-in decodes nothing and returns String.Empty for every index.
namespace IxviVex
{
	internal static class Strings
	{
		internal static string Get(int index)
		{
			return string.Empty;
		}
	}
}
