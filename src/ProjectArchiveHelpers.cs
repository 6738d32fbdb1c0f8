namespace Renvenia.IntegrationPlugIn
{
	using System.Collections.Generic;
	using System.IO;
	using _3S.CoDeSys.Core;
	using _3S.CoDeSys.Core.Components;
	using _3S.CoDeSys.ProjectArchive;

	/// <summary>
	/// Description of ExtractArchiveNotifyHandler.
	/// </summary>
	internal class ExtractArchiveNotifyHandler : IExtractProjectArchiveNotifyHandler
	{
		private bool _bOverwrite;

		/// <summary>
		/// The choice is fixed per extraction and applies to every conflicting file.
		/// </summary>
		public ExtractArchiveNotifyHandler(bool Overwrite)
		{
			_bOverwrite = Overwrite;
		}

		#region IExtractProjectArchiveNotifyHandler Members

		public PromptOverwriteResult PromptOverwrite(string stItemOrFile, string stAdditionalText)
		{
			// OverwriteAll answers for all remaining conflicts at once; Skip keeps the existing
			// file and continues.
			return _bOverwrite == true
				? PromptOverwriteResult.OverwriteAll
				: PromptOverwriteResult.Skip;
		}

		public PromptErrorResult PromptError(string stItemOrFile, string stReason)
		{
			// Any extraction error aborts the whole extraction without asking the user.
			return PromptErrorResult.CancelOperation;
		}

		#endregion
	}
	
	/// <summary>
	/// Description of RenveniaProjectArchiveItem.
	/// </summary>
	internal class RenveniaProjectArchiveItem : IProjectArchiveItem
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="RenveniaProjectArchiveItem"/> class.
		/// </summary>
		/// <param name="category">The category.</param>
		/// <param name="stId">The ST id.</param>
		internal RenveniaProjectArchiveItem(IProjectArchiveCategory category, string stId)
		{
			_category = category;
			_stId = stId;
		}

		#region IProjectArchiveItem Members

		public IProjectArchiveCategory Category
		{
			get { return _category; }
		}

		public string Id
		{
			get { return _stId; }
		}
		#endregion

		#region Fields

		private IProjectArchiveCategory _category;
		private string _stId;
		#endregion
	}

	internal static class ProjectArchiveHelper
	{
		/// <summary>
		/// Extracts the project archive.
		/// </summary>
		/// <param name="stProjectArchive">The project archive.</param>
		/// <param name="stDestinationFolder">The destination folder.</param>
		internal static IProject ExtractProjectArchive(string stProjectArchive, string stDestinationFolder, bool bExtractAllAdditionFiles, bool bOverwriteExisting)
		{
			// get the projectarchive service
			IProjectArchiveService projectArchiveService = (IProjectArchiveService)ComponentManager.Singleton.CreateInstance(Common.PROJECTARCHIVESERVICEGUID);
			// Held outside the try so finally can close whichever of the two streams is open when
			// an exception occurs.
			FileStream archiveStream = null;
			
			try
			{
				// try to open the project archive file
				archiveStream = new FileStream(stProjectArchive, FileMode.Open);
				
				// load the archive file
				string stProjectName;
				IEnumerable<IProjectArchiveItem> items;
				IEnumerable<string> additionalFiles;
				string stMainFile;
				
				projectArchiveService.LoadArchiveFile(archiveStream, out stProjectName, out items, out additionalFiles, out stMainFile);
				// The stream is closed before the open project is closed and reopened for
				// extraction; setting it to null stops finally closing it twice.
				archiveStream.Close(); archiveStream = null;
				
				// calculate the descination
				string stProjectFile = Path.Combine(stDestinationFolder, stProjectName);
				
				// instead of a predefined enumerable of IProjectArchiveCategory we take the items to extract every time
				// to reset the "IsSelected" property which is used in "ExtractArchiveFile"
				IEnumerable<IProjectArchiveItem> extractableItems = items;

				// create collection with all additional files to extract
				IDictionary<string, string> additionalFilesToExtract = new Dictionary<string, string>();
				
				// When false the dictionary stays empty, so only archive items are extracted; a
				// duplicate name from the archive would throw and end in the catch.
				if (bExtractAllAdditionFiles == true)
				{
					foreach (string stAdditionalFile in additionalFiles)
					{
						additionalFilesToExtract.Add(stAdditionalFile, stDestinationFolder);
					}
				}
				
				// is there soimething to close?
				if (_3S.CoDeSys.Core.SystemInstances.Engine.Projects.PrimaryProject != null && _3S.CoDeSys.Core.SystemInstances.Engine.CommandManager is ICommandManager2)
				{
					((ICommandManager2) _3S.CoDeSys.Core.SystemInstances.Engine.CommandManager).ExecuteCommand(Common.GUID_FILECLOSECOMMAND, new string[0]);
					
					// The close command may be cancelled by the user or fail; extraction is
					// abandoned so the open project is never overwritten.
					if (_3S.CoDeSys.Core.SystemInstances.Engine.Projects.PrimaryProject != null)
					{
						// there's something to close but we cancelled the operation or we couldn't close this project
						return null;
					}
				}
				
				// open the archive file for extraction
				archiveStream = new FileStream(stProjectArchive, FileMode.Open);
				
				// extract the files
				if (projectArchiveService.ExtractArchiveFile(archiveStream,
				                                             stProjectFile,
				                                             extractableItems,
				                                             additionalFilesToExtract,
				                                             new ExtractArchiveNotifyHandler(bOverwriteExisting)) == true)
				{
					// could we succsessfuly extract the file? We need a path here
					if (stProjectFile != null && _3S.CoDeSys.Core.SystemInstances.Engine.CommandManager is ICommandManager2)
					{
						((ICommandManager2) _3S.CoDeSys.Core.SystemInstances.Engine.CommandManager).ExecuteCommand(Common.GUID_FILEOPENCOMMAND, new string[] { stProjectFile });
						// Returns whatever is primary after the open command; this is null if
						// opening failed.
						return _3S.CoDeSys.Core.SystemInstances.Engine.Projects.PrimaryProject;
					}
				}
				
				// Reached when extraction reports failure or no ICommandManager2 is available.
				return null;
			}
			catch
			{
				// Every exception, including a missing archive or an unreadable file, is reported
				// only as a null result.
				return null;	// whatsover - we return null as we could not extract the archive
			}
			finally
			{
				// close all resources
				if (archiveStream != null) { archiveStream.Close(); }
			}
		}
	}
}
