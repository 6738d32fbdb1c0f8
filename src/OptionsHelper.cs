/*
 * Keeps a per-user CreateBackup flag in the option storage under a fixed sub-key of the User root.
 */
using _3S.CoDeSys.Core;

namespace Renvenia.IntegrationPlugIn
{
	internal static class OptionsHelper 
	{
		private static readonly string CREATE_BACKUP	= "CreateBackup";
		private static readonly string SUB_KEY			= "{A45C4DEC-304A-491c-BB07-0413896AA152}";

		
		private static Options.IOptionKey OptionKey
		{
			get
			{
				return _3S.CoDeSys.Core.SystemInstances.OptionStorage.GetRootKey(Options.OptionRoot.User).CreateSubKey(SUB_KEY);
			}
		}


		internal static bool CreateBackup
		{
			get 
            {
                // The cast runs only after HasValue with typeof(bool) returns true, otherwise the
                // getter yields false.
                return OptionKey.HasValue(CREATE_BACKUP, typeof(bool)) && (bool)OptionKey[CREATE_BACKUP];

			}
			set 
            {
                OptionKey[CREATE_BACKUP] = value;

			}
		}
	}
}
