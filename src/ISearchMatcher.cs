/*
 * Declares a matcher that finds the next match and its replacement text in a text block.
 */
#region Using directives

using _3S.CoDeSys.Core.Objects;
#endregion

namespace Renvenia.IntegrationPlugIn
{
	internal interface ISearchMatcher
	{
		bool NextMatch(string stBlock, ref int nOffset, out int nLength, out string stReplacement);
	}
}
