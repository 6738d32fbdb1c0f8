/*
 * Holds public static string fields, each a key ending in an equals sign, for project, archive,
 * destination folder, additional files, overwrite, device description and save-opened-project
 * settings.
 */
namespace Renvenia.IntegrationPlugIn
{
	/// <summary>
	/// Description of CommandPrefix.
	/// </summary>
	internal static class CommandPrefix
	{
		public static string PROJECT = "project=";
		public static string PROJECTARCHIVE = "archive=";
		public static string DESTINATIONFOLDER = "destfolder=";
		public static string EXTRACTADDITIONALFILES = "extractaddfiles=";
		public static string OVERWRITEEXISTINGFILES = "overwrite=";
		public static string DEVDESC = "devdesc=";
		public static string SAVEOPENEDPROJECT = "saveopenedproject=";
	}
}
