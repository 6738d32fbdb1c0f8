namespace Renvenia.IntegrationPlugIn
{
	using System;
	using System.IO;
	using _3S.CoDeSys.Core;
	using _3S.CoDeSys.Core.Components;
	using _3S.CoDeSys.Core.Objects;
	/// <summary>
	/// Description of ProjectHelper.
	/// </summary>
	internal static class ProjectHelper
	{
		/// <summary>
		/// Close the project
		/// </summary>
		/// <param name="bSave">flag which indicates if the project shall saved</param>
		/// <returns>success</returns>
		internal static bool CloseProject(bool bSave)
		{
			// Only the primary project is handled; with none open the call succeeds without doing
			// anything.
			IProject project = _3S.CoDeSys.Core.SystemInstances.Engine.Projects.PrimaryProject;
			
			if (project != null)
			{
				if (bSave == true)
				{
					// Create backup
					if (CreateBackupFile(project.Path) == false || RawProjectSave(project, null, null, true) == false)
					{
						// The backup is made before saving so it holds the last saved file; if
						// either step fails the project stays open.
						return false;
					}
					
					// This ensures that the history plug-in displays the correct status for this file.
					if (project is IProject5)
					{
						((IProject5) project).ExplicitlySaved = true;
					}
				}
				
				// close the project
				if (project.Close() == true)
				{
					// Runs only after a successful close, since the autosave file still backs an
					// open project.
					RemoveAutoSaveFile(project.Path);
					return true;
				}
				
				// A refused close, for example one cancelled by the user, leaves the project and
				// its autosave file untouched.
				return false;
			}
			else
			{
				// if we haven't an open project all is fine
				return true;
			}
		}
		
		
		/// <summary>
		/// Creates a backup file
		/// </summary>
		/// <param name="stPath">path of the original file</param>
		/// <returns>success</returns>
		private static bool CreateBackupFile(string stPath)
		{
			// Any file error makes the backup fail, which stops the save and the close in
			// CloseProject.
			try
			{
				// A project never saved to disk has no file to copy, which counts as success.
				if (OptionsHelper.CreateBackup == true && File.Exists(stPath) == true)
				{
					// create the backup file name
					string stBackupFileName = Path.ChangeExtension(stPath, ".backup");
					
					// does the backup file already exist?
					if (File.Exists(stBackupFileName) == true)
					{
						// File.Copy without overwrite throws if the target exists, so the old
						// backup is removed first.
						File.Delete(stBackupFileName);
					}
					
					// copy the backup file
					File.Copy(stPath, stBackupFileName);
				}
				
				return true;
			}
			catch (SilentOperationCancelledException)
			{
				// do nothing - silent
				return false;
			}
			catch
			{
				return false;
			}
		}
		
		
		/// <summary>
		/// Save the project without any additional checks
		/// </summary>
		/// <param name="bCheckDifferentProfile">flag which indicates if a check is performed if a new profile will be used</param>
		private static bool RawProjectSave(IProject project, Profile profile, string stProfileName, bool bCheckDifferentProfile)
		{
			// A profile-specific save needs IProject4; otherwise the plain save is used.
			if (bCheckDifferentProfile == true && project is IProject4)
			{
				Profile projectProfile;
				string stActiveProfileName;
				project.GetProfile(out projectProfile, out stActiveProfileName);
				
				// With no requested profile, no project profile, or equal profiles, the project is
				// saved with its current profile.
				if (profile == null || projectProfile == null || profile.Equals(projectProfile) == true)
				{
					return project.Save();
				}
				else
				{
					return ((IProject4)project).Save(profile, stProfileName);
				}
			}

			return project.Save();
		}

		
		/// <summary>
		/// Removes the automatic save file
		/// </summary>
		private static void RemoveAutoSaveFile(string stPath)
		{
			string stAutoSaveFileName = GetAutoSaveFileName(stPath);

			if(File.Exists(stAutoSaveFileName) == true)
			{
				File.Delete(stAutoSaveFileName);
			}
		}
		
		
		/// <summary>
		/// Returns the name of automatic save file
		/// </summary>
		private static string GetAutoSaveFileName(string stPath)
		{
			// The autosave file is named after the project path: C:\p\a.project gives
			// C:\p\a.autosave.
			return System.IO.Path.ChangeExtension(stPath, ".autosave");
		}	
	}
}
