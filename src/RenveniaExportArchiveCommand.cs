/*
 * Exports the primary project as a project archive into a destination folder, after writing boot
 * application files for the matching devices. ExecuteBatch takes the folder and the archive name
 * from the EvbeRex system instance when it has them, and otherwise from the project's own path. It
 * empties that folder unless the project lives inside it, then walks the matching top-level
 * devices down to the first application under a PLC logic object. CreateBootapplicationFiles
 * compiles that application when needed, writes its .app file and visualization files, and
 * recurses into child applications. The project is then saved, and the archive write is tried up
 * to three times; if it fails, the folder is cleared again and an exception is thrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Reflection;

using _3S.CoDeSys.Core;
using _3S.CoDeSys.Core.Components;
using _3S.CoDeSys.Core.Commands;
using _3S.CoDeSys.Core.SystemInstances;
using _3S.CoDeSys.Core.Objects;
using _3S.CoDeSys.DeviceObject;
using _3S.CoDeSys.Core.Device;
using _3S.CoDeSys.ProjectArchive;
using _3S.CoDeSys.ApplicationObject;
using _3S.CoDeSys.PlcLogicObject;
using _3S.CoDeSys.Core.Online;
using _3S.CoDeSys.OnlineUI;
using _3S.CoDeSys.VisualObject;
using _3S.CoDeSys.Core.LanguageModel;

namespace Renvenia.IntegrationPlugIn
{
    [TypeGuid("{461862D1-AC9D-49b1-9A9F-EC8ECB3D4B17}")]
    public class RenveniaExportArchiveCommand : IStandardCommand
    {
        /// <summary>
        /// Batch command path, returned by BatchCommand and passed to the batch exceptions so their
        /// messages name this command.
        /// </summary>
        private static readonly String[] BATCH_COMMAND = new String[] { "renvenia", "export project archive" };

        /// <summary>
        /// Device Id prefix that GetRenveniaDevices accepts for any top-level device, even when
        /// devId is null or does not match.
        /// </summary>
        private static readonly String JUMOCUSTOMERID = "102D";

        #region Command

        public static Guid Guid
        {
            // Reads the Guid from the TypeGuid attribute on this class; index 0 exists because the
            // attribute is applied once above the class.
            get { return ((TypeGuidAttribute)typeof(RenveniaExportArchiveCommand).GetCustomAttributes(typeof(TypeGuidAttribute), false)[0]).Guid; }
        }

        public string[] CreateBatchArguments()
        {
            // The command takes no arguments, matching ExecuteBatch, which rejects any non-empty
            // argument array.
            return new string[0];
        }

        public void AddedToUI()
        {
        }

        public void RemovedFromUI()
        {
        }

        public Guid Category
        {
            get { return RenveniaCommandCategory.Guid; }
        }

        public string Name
        {
            get { return Renvenia.IntegrationPlugIn.Properties.Resources.ExportCommand_Name; }
        }

        public string Description
        {
            get { return Renvenia.IntegrationPlugIn.Properties.Resources.ExportCommand_Description; }
        }

        public string ToolTipText
        {
            get { return Description; }
        }

        public Icon SmallIcon
        {
            get { return Renvenia.IntegrationPlugIn.Properties.Resources.ExportProjectarchive; }
        }

        public Icon LargeIcon
        {
            get { return SmallIcon; }
        }

        /// <summary>
        /// Without the EvbeRex instance only an open project is required; with it, its ProjectName
        /// must also be non-empty.
        /// </summary>
        public bool Enabled
        {
            get
            {
                EvbeRex plugIn = null;
                if (ComponentManager.Singleton.InstanceFactory.IsSystemInstanceAvailable(typeof(EvbeRex).FullName))
                {
                    // The instance is only fetched after the availability check, so plugIn stays
                    // null rather than throwing when no instance is registered.
                    plugIn = (EvbeRex)ComponentManager.Singleton.InstanceFactory.GetSystemInstance(typeof(EvbeRex).FullName);
                }

                if (plugIn == null)
                {
                    return Engine.Projects.PrimaryProject != null;
                }

                return Engine.Projects.PrimaryProject != null && plugIn.ProjectName != null && plugIn.ProjectName != string.Empty;
            }
        }

        public bool IsVisible(bool bContextMenu)
        {
            // Offered in menus and toolbars but never in a context menu.
            return !bContextMenu;
        }

        #endregion

        #region Batch

        public string[] BatchCommand
        {
            get { return BATCH_COMMAND; }
        }

        public void ExecuteBatch(string[] arguments)
        {
            if (arguments == null)
            {
                throw new ArgumentNullException("arguments");
            }

            // The last two arguments are the count received and the count allowed, which is zero.
            if (arguments.Length != 0)
            {
                throw new BatchTooManyArgumentsException(BatchCommand, arguments.Length, 0);
            }

            // Without a frame the command refuses to run; the method later pumps window messages
            // and saves editors.
            if (Engine.Frame == null)
            {
                throw new BatchInteractiveException(BatchCommand);
            }

            EvbeRex plugIn = null;
            if (ComponentManager.Singleton.InstanceFactory.IsSystemInstanceAvailable(typeof(EvbeRex).FullName))
            {
                plugIn = (EvbeRex)ComponentManager.Singleton.InstanceFactory.GetSystemInstance(typeof(EvbeRex).FullName);
            }

            string pArchiveFilename = string.Empty;

            // Defaults to the project's own folder and file name; non-empty values from the
            // EvbeRex instance override them.
            string stDestinationFolder = Path.GetDirectoryName(Engine.Projects.PrimaryProject.Path);
            string stProjectName = Path.GetFileNameWithoutExtension(Engine.Projects.PrimaryProject.Path);
            // Stays null without the EvbeRex instance, so device matching then falls back to the
            // Id prefix alone.
            IDeviceIdentification devId = null;

            if (plugIn != null)
            {
                if (!string.IsNullOrEmpty(plugIn.DestinationPath))
                {
                    stDestinationFolder = plugIn.DestinationPath;
                }

                if (!string.IsNullOrEmpty(plugIn.ProjectName))
                {
                    stProjectName = plugIn.ProjectName;
                }

                devId = plugIn.DevId;
            }

            // save all editors
            Engine.EditorManager.SaveAllEditors(true);

            // A destination that holds the project itself (its own folder by default) is never
            // emptied, or the project and the files beside it would be lost.
            string stDestinationPrefix = Path.GetFullPath(stDestinationFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Example: with destination C:\P and project C:\P\sub\a.project, the prefix is "C:\P\"
            // and matches, so nothing is deleted; with destination C:\Out it does not match, so
            // C:\Out is emptied. The trailing separator keeps C:\Pro from matching a project under
            // C:\Project.
            bool bCleanDestination = !Path.GetFullPath(Engine.Projects.PrimaryProject.Path).StartsWith(stDestinationPrefix, StringComparison.OrdinalIgnoreCase);

            // clean destination directory
            if (bCleanDestination && Directory.Exists(stDestinationFolder))
            {
                // Files and subfolders are deleted one by one, and each failure is swallowed, so a
                // locked file stays behind and the export carries on.
                foreach (string file in Directory.GetFiles(stDestinationFolder))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch
                    {
                    }
                }
                foreach (string subDir in Directory.GetDirectories(stDestinationFolder))
                {
                    try
                    {
                        Directory.Delete(subDir, true);
                    }
                    catch
                    {
                    }
                }
            }
            else
            {
                // Also reached when the folder holds the project; CreateDirectory on an existing
                // folder leaves it unchanged.
                Directory.CreateDirectory(stDestinationFolder);
            }

            //create bootfiles, if neccessary	
            int nProjectHandle = Engine.Projects.PrimaryProject.Handle;
            // Only the first application found across all matched devices is exported directly;
            // its children follow through recursion. The flag breaks out of all three loops.
            bool bBootApplicationAlreadyExported = false;
            foreach (System.Guid guidDevice in GetRenveniaDevices(nProjectHandle, devId))
            {
                IMetaObjectStub deviceStub = ObjectMgr.GetMetaObjectStub(nProjectHandle, guidDevice);
                foreach (Guid guidPLC in deviceStub.SubObjectGuids)
                {
                    IMetaObjectStub plcStub = ObjectMgr.GetMetaObjectStub(nProjectHandle, guidPLC);
                    // Only PLC logic objects directly under the device count, and the application
                    // must be a direct child of one.
                    if (typeof(IPlcLogicObject).IsAssignableFrom(plcStub.ObjectType))
                    {
                        foreach (Guid guidAppl in plcStub.SubObjectGuids)
                        {
                            IMetaObjectStub applStub = ObjectMgr.GetMetaObjectStub(nProjectHandle, guidAppl);
                            if (typeof(IApplicationObject).IsAssignableFrom(applStub.ObjectType))
                            {
                                CreateBootapplicationFiles(guidAppl, stDestinationFolder);
                                bBootApplicationAlreadyExported = true;
                                break;
                            }
                        }

                        if (bBootApplicationAlreadyExported)
                            break;
                    }
                }

                if (bBootApplicationAlreadyExported)
                    break;
            }

            // wait a little
            DateTime start = DateTime.Now;
            // Busy-waits one second while processing pending window messages before the project is
            // saved.
            while (DateTime.Now - start < new TimeSpan(0, 0, 1))
            {
                Application.DoEvents();
            }

            // save project
            ((ICommandManager2)Engine.CommandManager).ExecuteCommand(Common.GUID_FILESAVECOMMAND, new String[0]);

            // wait a little
            start = DateTime.Now;
            while (DateTime.Now - start < new TimeSpan(0, 0, 1))
            {
                Application.DoEvents();
            }

            #region Archive erstellen

            // Example: folder D:\Out and name Line give D:\Out\Line.projectarchive.
            pArchiveFilename = Path.Combine(stDestinationFolder, stProjectName + ".projectarchive");

            // get archive service
            IProjectArchiveService service = (IProjectArchiveService)ComponentManager.Singleton.CreateInstance(Common.PROJECTARCHIVESERVICEGUID);

            bool bIncludeProject = true;
            string strDescription = string.Empty;

            #region gather archive items
            List<IProjectArchiveItem> listProject = new List<IProjectArchiveItem>();
            // Every archive category registered in the plug-in cache is created; one that fails to
            // create or to list its ids is skipped without notice.
            foreach (Guid id in ComponentManager.Singleton.PlugInCache.GetTypesFast(typeof(IProjectArchiveCategory).FullName, null))
            {
                try
                {
                    IProjectArchiveCategory projCat = (IProjectArchiveCategory)ComponentManager.Singleton.CreateInstance(id);

                    foreach (string itemId in projCat.GetArchiveItemIds(nProjectHandle))
                    {
                        // Only categories selected by default contribute, with one item per id
                        // they report for this project.
                        if (projCat.SelectByDefault)
                        {
                            IProjectArchiveItem item = new RenveniaProjectArchiveItem(projCat, itemId);
                            listProject.Add(item);
                        }
                    }
                }
                catch
                {
                }
            }
            IEnumerable<IProjectArchiveItem> itemsToArchive = listProject;
            #endregion

            // No extra archive parameters are passed.
            IEnumerable<string> pParamList = new List<string>();

            int Iteration = 0;
			bool exportOK = false;
			string errorMessage = string.Empty;
            // Up to three attempts: after each failure Iteration becomes 1, 2, then 3, and the
            // loop stops at 3. A false return is taken as a user cancel and leaves at once without
            // retrying; only exceptions lead to another try. File.Create truncates the archive
            // left by an earlier attempt.
            do
            {
                FileStream destination = null;
                try
                {
                    destination = File.Create(pArchiveFilename);
					exportOK = service.CreateArchiveFile(nProjectHandle, bIncludeProject, itemsToArchive, pParamList, strDescription, destination);
                    if (!exportOK) { errorMessage = Renvenia.IntegrationPlugIn.Properties.Resources.CanceledByUser; break; }
					else errorMessage = string.Empty;
                }
                catch (Exception ex)
                {
					exportOK = false;
					errorMessage = ex.Message;
                }
                finally
                {
                    // Closing in finally also runs after an exception, so the next attempt can
                    // open the same file again.
                    if (destination != null)
                    {
                        destination.Close();
                    }
                }

                Iteration++;
            }
            while (exportOK == false && Iteration <= 2);
            #endregion

            if (exportOK)
            {
                if (plugIn != null)
                {
                    // The instance is marked up to date only after a successful write.
                    plugIn.ArchiveUpToDate = true;
                }
                return;
            }
            else
            {
                // remove exported application files
                if (bCleanDestination && Directory.Exists(stDestinationFolder))
                {
                    // Cleared only when the folder was cleanable before, so a folder holding the
                    // project is never emptied; this removes the boot files and any partial
                    // archive.
                    foreach (string file in Directory.GetFiles(stDestinationFolder))
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch
                        {
                        }
                    }
                    foreach (string subDir in Directory.GetDirectories(stDestinationFolder))
                    {
                        try
                        {
                            Directory.Delete(subDir, true);
                        }
                        catch
                        {
                        }
                    }
                }

                // errorMessage holds either the cancel text or the last exception's message.
                throw new Exception(String.Format(Renvenia.IntegrationPlugIn.Properties.Resources.Error_ExportFailed, errorMessage));
            }
        }


        #endregion

        /// <summary>
        /// Returns top-level device objects (those with no parent) whose identification equals
        /// devId in both Type and Id, or whose Id starts with the prefix constant. Devices without
        /// an identification are skipped, and the order follows GetAllObjects.
        /// </summary>
        private static Guid[] GetRenveniaDevices(int nProjectHandle, IDeviceIdentification devId)
        {
            List<Guid> listDevices = new List<Guid>();
            foreach (Guid guidObject in ObjectMgr.GetAllObjects(nProjectHandle))
            {
                IMetaObjectStub objectStub = ObjectMgr.GetMetaObjectStub(nProjectHandle, guidObject);
                if (objectStub.ParentObjectGuid == Guid.Empty)
                {
                    if (typeof(IDeviceObject).IsAssignableFrom(objectStub.ObjectType))
                    {
                        IMetaObject deviceObject = ObjectMgr.GetObjectToRead(objectStub.ProjectHandle, objectStub.ObjectGuid);
                        IDeviceObject deviceCastInterface = deviceObject.Object as IDeviceObject;

                        //Found a matching device
                        if (deviceCastInterface.DeviceIdentification != null)
                        {
                            if (devId != null && devId.Type == deviceCastInterface.DeviceIdentification.Type && devId.Id == deviceCastInterface.DeviceIdentification.Id)
                                listDevices.Add(guidObject);
                            else if (deviceCastInterface.DeviceIdentification.Id.StartsWith(JUMOCUSTOMERID))
                                listDevices.Add(guidObject);
                        }
                    }
                }
            }
            return listDevices.ToArray();
        }

        /// <summary>
        /// Generates code when the application has no compile context or is not up to date; if
        /// generation fails it returns before writing anything, so its children are skipped too.
        /// </summary>
        private static void CreateBootapplicationFiles(System.Guid guidAppl, string stDestinationFolder)
		{
			// check if application needs to be rebuild
			ICompileContext code = LanguageModelMgr.GetCompileContext(guidAppl);
			bool Dirty = false;
			bool bCompiled = false;
			
			if (code == null)
			{
				if (!LanguageModelMgr.GenerateCode (guidAppl, false, false))
				{
					return;
				}
				bCompiled = true;
			}
			else if (!LanguageModelMgr.IsUpToDate(guidAppl, out Dirty))
			{
				if (!LanguageModelMgr.GenerateCode (guidAppl, false, false))
				{
					return;
				}        
				bCompiled = true;
			}

			// The .app file is written before the download context is updated, which happens only
			// after a fresh compile in this call.
			SaveBootProjectHelp(guidAppl, stDestinationFolder);

			if (bCompiled)
			{
				LanguageModelMgr.UpdateDownloadContext(guidAppl);
			}
			
			IProject project = Engine.Projects.PrimaryProject;
			
			if (project != null)
			{
				// Looks for a visual manager object directly under this application; Guid.Empty
				// means there is none and no visualization files are written.
				Guid guidManagerObj = GetVisualManagerObjectFromApplication(project.Handle, guidAppl);
				if (guidManagerObj != Guid.Empty)
				{
					IMetaObject visualManager = ObjectMgr.GetObjectToRead(project.Handle, guidManagerObj);
					// Only a manager that implements IVisualManagerObject4 can write the
					// visualization files; any other manager is skipped.
					if (visualManager != null && visualManager.Object is IVisualManagerObject4)
					{
                        ((IVisualManagerObject4)visualManager.Object).CreateVisualizationFiles(stDestinationFolder, true);
					}
				}
			}

			foreach (IOnlineApplicationObject onlineChildApp in GetChildApplicationObjects(guidAppl))
			{
                IOnlineApplicationObject4 onlineChild4 = onlineChildApp as IOnlineApplicationObject4;
				if (onlineChild4 != null)
				{
					IOnlineApplication child = GetApplication(onlineChild4.ApplicationGuid);
					// A child is exported only if it resolves to an online application and
					// CreateBootProjectWithParent(true) returns true; it must also have a
					// precompile context before recursing.
					if (child != null && onlineChild4.CreateBootProjectWithParent(true))
					{
						if (LanguageModelMgr.GetPrecompileContext(child.ApplicationGuid) != null)
						{
							CreateBootapplicationFiles(child.ApplicationGuid, stDestinationFolder);
						}
					}
				}
			}
		}

		/// <summary>
		/// Names the file after the application plus ".app", so an empty name from
		/// GetApplicationNameByGuid gives ".app". Any exception, including a null onlineApp, is
		/// swallowed, and the export goes on without that file.
		/// </summary>
		private static void SaveBootProjectHelp(System.Guid guidApplication, string stDestinationFolder)
		{
			IOnlineApplication onlineApp = GetApplication(guidApplication);

            String filename = GetApplicationNameByGuid(guidApplication) + ".app";
            string stPathName = Path.Combine(stDestinationFolder, filename);

			try
			{
				// The stream is closed on every path, so a failed write leaves no open file.
				using (FileStream fileStr = new FileStream(stPathName, FileMode.Create))
				{
					// The application's download command is streamed through the writer; both the
					// writer and the underlying stream are flushed before closing.
					BinaryWriter bw = new BinaryWriter(fileStr);
					onlineApp.StreamDownloadCommand(bw);
					bw.Flush();
					bw.BaseStream.Flush();
					fileStr.Close();
				}
			}
			catch
			{
			}
		}

		#region GetObjectGuids

		/// <summary>
		/// Returns the first visual manager object whose parent is appGuid, or Guid.Empty when
		/// appGuid is empty, nothing matches, or the scan throws.
		/// </summary>
		private static System.Guid GetVisualManagerObjectFromApplication(int nProjectHandle, System.Guid appGuid)
		{
			try
			{
				if (appGuid != System.Guid.Empty)
				{
					foreach (System.Guid guidObject in ObjectMgr.GetAllObjects(nProjectHandle))
					{
						IMetaObjectStub objectStub = ObjectMgr.GetMetaObjectStub(nProjectHandle, guidObject);
						if (typeof(IVisualManagerObject).IsAssignableFrom(objectStub.ObjectType) && objectStub.ParentObjectGuid == appGuid)
						{
							return guidObject;
						}
					}
				}
				return System.Guid.Empty;
			}
			catch
			{
				return System.Guid.Empty;
			}
		}
		
		/// <summary>
		/// Thin wrapper so the other helpers resolve applications in one place.
		/// </summary>
		private static IOnlineApplication GetApplication(System.Guid appObjectGuid)
		{
			return OnlineMgr.GetApplication(appObjectGuid);
		}

		/// <summary>
		/// Prefers ApplicationName from IOnlineApplicationObject2 and falls back to Name; returns
		/// an empty string for an empty guid, no open project, or any exception.
		/// </summary>
		private static String GetApplicationNameByGuid(System.Guid guid)
		{
			try
			{
				if (guid != System.Guid.Empty)
				{
					IProject project = Engine.Projects.PrimaryProject;
					if (project != null)
					{
						IMetaObject applicationObject = ObjectMgr.GetObjectToRead(project.Handle, guid);
						IOnlineApplicationObject onlineApp = applicationObject.Object as IOnlineApplicationObject;
						IOnlineApplicationObject2 onlineApp2 = onlineApp as IOnlineApplicationObject2;

						if (onlineApp2 == null)
						{
							return onlineApp.Name;
						}
						else
						{
							return onlineApp2.ApplicationName;
						}
					}
				}
				return string.Empty;
			}
			catch
			{
				return string.Empty;
			}
		}

        /// <summary>
        /// Scans every project object for online applications whose ParentApplicationGuid equals
        /// the argument; if the scan throws, the children found so far are still returned.
        /// </summary>
        private static IList<IOnlineApplicationObject> GetChildApplicationObjects(Guid appObjectGuid)
		{
            List<IOnlineApplicationObject> childAppObjects = new List<IOnlineApplicationObject>();
			try
			{
				foreach (Guid guidObject in ObjectMgr.GetAllObjects(Engine.Projects.PrimaryProject.Handle))
				{
					IMetaObjectStub objectStub = ObjectMgr.GetMetaObjectStub(Engine.Projects.PrimaryProject.Handle, guidObject);
					if (typeof(IOnlineApplicationObject).IsAssignableFrom(objectStub.ObjectType))
					{
						IMetaObject applicationObject = ObjectMgr.GetObjectToRead(Engine.Projects.PrimaryProject.Handle, guidObject);
						IOnlineApplicationObject onlineApp = applicationObject.Object as IOnlineApplicationObject;
						if (onlineApp.ParentApplicationGuid == appObjectGuid)
						{
							childAppObjects.Add(onlineApp);
						}
					}
				}
				return childAppObjects;
			}
			catch
			{
				return childAppObjects;
			}
		}
		#endregion
	}
}
