/*
 * Windows Forms window through which a sender drives the host IDE with WM_COPYDATA. A
 * '|'-separated command string makes it close any open project, open a project or extract an
 * archive, optionally install a device description and update matching top-level devices, save,
 * and return a CoDeSysErrorIds value as the message result. WndProc picks the old or new handler
 * by the host version read in the constructor. Engine event handlers hooked in
 * OnAllSystemInstancesCreated then guard the opened project, tracked by _nProjectHandle, and run
 * the export archive command before it closes. OnObjectAdded and OnObjectRemoved record module ids
 * during a device update so I/O mappings carry over.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using _3S.CoDeSys.Core.Device;
using _3S.CoDeSys.Core.Objects;
using _3S.CoDeSys.DeviceObject;
using _3S.CoDeSys.Core;
using _3S.CoDeSys.Core.Views;
using _3S.CoDeSys.Core.TargetSettings;
using _3S.CoDeSys.ApplicationObject;
using _3S.CoDeSys.Core.LanguageModel;
using _3S.CoDeSys.PlcLogicObject;
using _3S.CoDeSys.VersionCompatibilityManager;
using System.Collections;
using System.Collections.Generic;
using _3S.CoDeSys.Core.Components;
using System.IO;

namespace Renvenia.IntegrationPlugIn
{
    #region Components

    #region IDs

    [TypeGuid("{B4545322-7656-42cd-A0A2-CFC64B857E79}")]
    #endregion
    [SystemInterface("Renvenia.IntegrationPlugIn.EvbeRex")]
    public class EvbeRex : Form
    {
        #region Module procedures
        /// <summary>
        /// Name given to RegisterWindowMessage. Every process that registers the same string gets
        /// the same message id, so a listener must use exactly this text to recognise the
        /// announcement that OnUIReady posts.
        /// </summary>
        private static string WINDOW_MESSAGE_CONNECT = "RENVENIA_CoDeSys_ConnectMsg";
        /// <summary>
        /// Thirty seconds, built as TicksPerSecond * 30. It caps how long HandleCopyDataMsgNew
        /// polls the library load queue on hosts from 3.5.14 on, and it is used by both of its
        /// polling loops.
        /// </summary>
        private static readonly TimeSpan MAXIMUM_LIBRARYLOAD_TIMESPAN = new TimeSpan(TimeSpan.TicksPerSecond * 30);

        /// <summary>
        /// Register a new Windows message type
        /// </summary>
        /// <param name="stMessage">Name of the message</param>
        [DllImport("User32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        [System.Security.SuppressUnmanagedCodeSecurity()]
        public static extern UInt32 RegisterWindowMessage([MarshalAs(UnmanagedType.LPTStr)]string stMessage);

        [DllImport("User32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr SendMessage(IntPtr hwnd, uint Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// PostMessage only queues the message and returns at once, so OnUIReady never waits for a
        /// receiver; the bool it returns is ignored there.
        /// </summary>
        [DllImport("User32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool PostMessage(IntPtr hWnd, UInt32 nMsg, IntPtr wParam, IntPtr lParam);
        #endregion

        #region Module methods
        /// <summary>
        /// WinForms timer created only by OnMainFormClosing to retry the shutdown later. Its Tick
        /// runs on the UI thread, and OnTimerElapsed stops it, detaches it and sets this field back
        /// to null on the first tick.
        /// </summary>
        private Timer _closeTimer;
        /// <summary>
        /// Identification returned by installing the last command's device description. Top-level
        /// devices are matched against its Id and Type, target settings are looked up with it, and
        /// OnProjectClosed uninstalls it and clears it.
        /// </summary>
        private IDeviceIdentification _deviceId;
        /// <summary>
        /// True means the opened project needs no export when it closes. It is set true before an
        /// earlier project is closed so OnProjectClosing skips the export, set false once a command
        /// succeeds, and set false again by OnPrimaryProjectDirtyChanged whenever the project
        /// becomes dirty.
        /// </summary>
        private bool _bArchiveUpToDate;
        /// <summary>
        /// True only while DeviceHelper.UpdateDevice runs. Every path out of that call resets it,
        /// whether the call returns true, returns false or throws into the per-device catch.
        /// </summary>
        private bool _bInUpdateDevice;
        /// <summary>
        /// Set by OnTimerElapsed for the whole run of its save, close and exit commands. While it
        /// is true, both main-form closing handlers skip their handling, so a close raised by those
        /// commands is not cancelled or redirected again.
        /// </summary>
        private bool _bInTimerElapsed;
        /// <summary>
        /// True only around the export command in OnProjectClosing. While it is set,
        /// OnCommandRaisedException hides that command's error message and stores the exception
        /// instead.
        /// </summary>
        private bool _bSuppressCommandErrorMessage;
        /// <summary>
        /// Receives the exception of a failed export command. OnProjectClosing resets it to null
        /// before and after running the command, so a stale exception from an earlier close never
        /// cancels a later one.
        /// </summary>
        private Exception _exportCommandException;
        /// <summary>
        /// Standard Win32 id of WM_COPYDATA. The sender's buffer stays valid only while the message
        /// is being handled, which is why both handlers copy the bytes out with Marshal.Copy before
        /// doing anything else.
        /// </summary>
        private const int WM_COPYDATA = 74;
        private System.Version _activeVersion;

        /// <summary>
        /// Public read and write. The setter lets other code mark the export as done, after which
        /// OnProjectClosing and both main-form closing handlers no longer act for the current
        /// project.
        /// </summary>
        public bool ArchiveUpToDate
        {
            get { return _bArchiveUpToDate; }
            set { _bArchiveUpToDate = value; }
        }

        /// <summary>
        /// Public view of _bInUpdateDevice; it reads true only during the DeviceHelper.UpdateDevice
        /// call inside a command.
        /// </summary>
        public bool InUpdateDevice
        {
            get { return _bInUpdateDevice; }
        }

        /// <summary>
        /// Destination folder from the last command, or the folder of the project file when the
        /// command gave none. OnProjectClosed resets it to empty.
        /// </summary>
        public string DestinationPath
        {
            get { return _stDestPath; }
        }

        /// <summary>
        /// File name of the opened project or archive without its extension, so
        /// "Plant.projectarchive" gives "Plant". OnProjectClosed resets it to empty.
        /// </summary>
        public string ProjectName
        {
            get { return _stProjectName; }
        }

        /// <summary>
        /// Device identification installed by the last command, or null before any install and
        /// after OnProjectClosed.
        /// </summary>
        public IDeviceIdentification DevId
        {
            get { return _deviceId; }
        }

        /// <summary>
        /// Resolved once when the instance is built. OnUIReady posts this id, and
        /// RegisterWindowMessage hands the same value to any other process that registers the same
        /// name.
        /// </summary>
        private uint _uiRemoteMessage = RegisterWindowMessage(WINDOW_MESSAGE_CONNECT);
        /// <summary>
        /// Keyed by module id. OnObjectRemoved fills it during UpdateDevice with the first child
        /// connector of each removed module; that connector's host parameters still hold the old
        /// I/O mapping.
        /// </summary>
        private Dictionary<string, IConnector> _removedModules = new Dictionary<string, IConnector>();
        /// <summary>
        /// Keyed by module id. OnObjectAdded fills it with the object guid of each module added
        /// during UpdateDevice; the two dictionaries are joined on the id to copy mappings from old
        /// to new modules.
        /// </summary>
        private Dictionary<string, Guid> _addedModules = new Dictionary<string, Guid>();
        /// <summary>
        /// Value of the target setting runtime_features\fixed_app_name for the installed device. It
        /// stays empty when the device defines none, and in that case no application is renamed.
        /// </summary>
        private string _stFixedAppName = string.Empty;
        private string _stDestPath = string.Empty;
        private string _stProjectName = string.Empty;
        /// <summary>
        /// Initialised to true and only read in this class, so every handled WM_COPYDATA overwrites
        /// EvbeRex.log in the user's Personal folder.
        /// </summary>
        private bool _bWriteLog = true;
        /// <summary>
        /// Handle of the project opened by the last command, or -1 when none is open. Each engine
        /// event handler compares against it, so projects opened by other means are left alone.
        /// </summary>
        private int _nProjectHandle = -1;

        /// <summary>
        /// Reads which version of one plugin, named by the GUID below, the active profile uses.
        /// Engine hookup is deferred to the AllSystemInstancesCreated event.
        /// </summary>
        public EvbeRex()
        {
            // evaluate CoDeSys version
            Guid devplugin = new Guid("{D4407F2E-9379-4c1b-8884-BBA7A5E8185F}");
            IEnumerable<System.Version> versionsInstalled = ComponentManager.Singleton.PlugInCache.GetPlugInVersionsFast(devplugin);
            VersionConstraint versionConstraint = ComponentManager.Singleton.ActiveProfile.GetVersionConstraint(devplugin);

            // An exact constraint names the version directly. Any other constraint lets
            // FindVersionFast choose among the versions the plugin cache lists as installed.
            if (versionConstraint is ExactVersionConstraint)
            {
                this._activeVersion = (versionConstraint as ExactVersionConstraint).Version;
            }
            else
            {
                // get first/default version in a recent (not up-to-date) cache
                this._activeVersion = versionConstraint.FindVersionFast(versionsInstalled);
            }
            // register event for all system instances created
            ComponentManager.Singleton.AllSystemInstancesCreated += new EventHandler(OnAllSystemInstancesCreated);
            this.Text = "EvbeRexForm";
        }

        /// <summary>
        /// WM_COPYDATA arrives through SendMessage, so the sender blocks until one of the handlers
        /// has set msg.Result, and that value is what SendMessage returns to it.
        /// </summary>
        protected override void WndProc(ref Message msg)
        {
            // Only messages addressed to this form are inspected. A handled WM_COPYDATA returns
            // here, since base.WndProc would overwrite its result; all other messages reach it.
            if (msg.HWnd == this.Handle)
            {
                if (msg.Msg == WM_COPYDATA)
                {
                    if (this._activeVersion < new System.Version(3, 5, 10, 0))
                    {
                        //old - codesys v3.5.9.X
                        this.HandleCopyDataMsgOld(ref msg);
                    }
                    else
                    {
                        //new codesys v3.5.10.0+
                        this.HandleCopyDataMsgNew(ref msg);
                    }
                    return;
                }
            }
            base.WndProc(ref msg);
        }

        /// <summary>
        /// Handles one command for hosts before 3.5.10. It checks the command, replaces any open
        /// project, opens or extracts the requested one, optionally installs a device description
        /// and updates matching devices, saves, and leaves a CoDeSysErrorIds code in msg.Result.
        /// Each early return still passes through the finally that writes the log.
        /// </summary>
        private void HandleCopyDataMsgOld(ref Message msg)
        {
            // Create log file string for debugging
            StringBuilder logString = new StringBuilder();

            // Any exception not caught further in ends in ERROR_FAILED. An example is the
            // FormatException that Convert.ToBoolean throws for a flag value other than "True" or
            // "False", which are compared case-insensitively.
            try
            {
                // Extract string from message
                CopyDataStruct st = (CopyDataStruct)msg.GetLParam(typeof(CopyDataStruct));
                // Copies cbData bytes and decodes them as UTF-16, so the sender must send a UTF-16
                // string: 10 bytes give five characters. An odd byte count leaves one trailing
                // byte, which decodes to a replacement character.
                byte[] strbyte = new byte[st.cbData];
                System.Runtime.InteropServices.Marshal.Copy(st.data, strbyte, 0, st.cbData);
                string stCmd = Encoding.Unicode.GetString(strbyte);

                logString.AppendLine("Message WM_COPYDATA received:");
                logString.AppendLine(stCmd);
                logString.AppendLine("");

                // A cbData of zero yields an empty string and stops here.
                if (stCmd == null || stCmd == string.Empty)
                {
                    logString.AppendLine("Error: CopyData is not valid -> return ERROR_INVALIDCOMMAND_STRINGEMPTY");
                    msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_INVALIDCOMMAND_STRINGEMPTY);
                    return;
                }

                // Each '|'-separated entry is one command. GetCommand looks entries up by prefix,
                // so the commands may come in any order.
                string[] astCommands = stCmd.Split('|');
                if (astCommands.Length == 0)
                {
                    logString.AppendLine("Error: Invalid CopyData length -> return ERROR_INVALIDCOMMAND_LENGTH");
                    msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_INVALIDCOMMAND_LENGTH);
                    return;
                }

                // GetCommand returns string.Empty for any command that is absent, so these values
                // are empty rather than null when missing.
                string stSaveProject = GetCommand(astCommands, CommandPrefix.SAVEOPENEDPROJECT);
                string stProject = GetCommand(astCommands, CommandPrefix.PROJECT);
                string stProjectArchive = GetCommand(astCommands, CommandPrefix.PROJECTARCHIVE);
                string stDeviceDesc = GetCommand(astCommands, CommandPrefix.DEVDESC);
                string stDestPath = GetCommand(astCommands, CommandPrefix.DESTINATIONFOLDER);

                // Projekt im Editor geöffnet 
                if (SystemInstances.Engine.Projects.PrimaryProject != null)
                {
                    // A missing flag means the open project is saved before it is closed; a given
                    // flag is parsed with Convert.ToBoolean.
                    bool shouldSaveOpenedProject = (stSaveProject != string.Empty) ? Convert.ToBoolean(stSaveProject) : true;

                    // Marks the archive as up to date before the close, so OnProjectClosing does
                    // not run the export command on the project being replaced.
                    this._bArchiveUpToDate = true;
                    if (shouldSaveOpenedProject)
                    {
                        ProjectHelper.CloseProject(true);
                    }
                    else
                    {
                        ProjectHelper.CloseProject(false);
                    }
                }

                // PrimaryProject is read again after the close. If the close was refused or
                // cancelled, a project is still loaded and the command stops with
                // ERROR_PROJECTLOADED.
                if (SystemInstances.Engine.Projects.PrimaryProject != null)
                {
                    logString.AppendLine("Error: Close project failed -> return ERROR_PROJECTLOADED");
                    msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_PROJECTLOADED);
                    return;
                }

                // Analyze project commands
                string stProjectPath = string.Empty;

                // Exactly one of project and archive must be given: both empty stops here, and
                // both set stops at the next check.
                if (stProject == null || stProject == string.Empty)
                {
                    if (stProjectArchive == null || stProjectArchive == string.Empty)
                    {
                        logString.AppendLine("Error: No project path specified to open -> return ERROR_INVALIDCOMMAND_PROJECTANDARCHIVEEMPTYORNULL");
                        msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_INVALIDCOMMAND_PROJECTANDARCHIVEEMPTYORNULL);
                        return;
                    }
                }

                // With both paths present the command is ambiguous and is rejected before any file
                // is touched.
                if (stProject != null && stProject != string.Empty && stProjectArchive != null && stProjectArchive != string.Empty)
                {
                    logString.AppendLine("Error: Project and project archive path specified. Only one of both is allowed. -> return ERROR_INVALIDCOMMAND_PROJECTANDARCHIVEGIVEN");
                    msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_INVALIDCOMMAND_PROJECTANDARCHIVEGIVEN);
                    return;
                }

                if (stProject != null && stProject != string.Empty)
                {
                    //Project to open specified
                    stProjectPath = stProject;
                }
                else if (stProjectArchive != null && stProjectArchive != string.Empty)
                {
                    //Project archive to extract
                    stProjectPath = stProjectArchive;
                }
                // File.Exists also returns false for a directory, and for a path it cannot
                // evaluate it returns false rather than throwing, so all of these end in
                // ERROR_INVALIDPROJECTPATH.
                if (!System.IO.File.Exists(stProjectPath))
                {
                    logString.AppendLine("Error: Invalid project path. File does not exist. -> return ERROR_INVALIDPROJECTPATH");
                    msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_INVALIDPROJECTPATH);
                    return;
                }

                // Checked before the project is opened or extracted, so no archive is unpacked for
                // a command that would fail on this path later.
                if (stDeviceDesc != null && stDeviceDesc != string.Empty && !System.IO.File.Exists(stDeviceDesc))
                {
                    logString.AppendLine("Error: Invalid device description path -> return ERROR_INVALIDDEVDESCPATH");
                    msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_INVALIDDEVDESCPATH);
                    return;
                }

                // Validate destination
                if (stDestPath != null && stDestPath != string.Empty)
                {
                    try
                    {
                        // A missing destination folder is created. Failures from CreateDirectory,
                        // such as an invalid path or denied access, come as exceptions, and the
                        // catch maps them to ERROR_INVALIDDESTFOLDERPATH.
                        if (!System.IO.Directory.Exists(stDestPath))
                        {
                            if (System.IO.Directory.CreateDirectory(stDestPath) == null)
                            {
                                logString.AppendLine("Error: Invalid destination path. -> return ERROR_INVALIDDESTFOLDERPATH");
                                msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_INVALIDDESTFOLDERPATH);
                                return;
                            }
                        }
                    }
                    catch
                    {
                        logString.AppendLine("Error: Invalid destination path. -> return ERROR_INVALIDDESTFOLDERPATH");
                        msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_INVALIDDESTFOLDERPATH);
                        return;
                    }
                }

                // Without a destination command, the folder of the project file is used:
                // C:\Jobs\Plant.project gives C:\Jobs.
                _stDestPath = (stDestPath != string.Empty) ? stDestPath : System.IO.Path.GetDirectoryName(stProjectPath);

                IProject project = null;
                // The kind of project is chosen by a case-sensitive EndsWith. A path with neither
                // ending, such as one ending in ".PROJECT", leaves project null, so reading
                // project.Handle below throws and the outer catch reports ERROR_FAILED.
                if (stProjectPath.EndsWith(".projectarchive"))
                {
                    // Project archive

                    // Extract into a temporary directory
                    logString.AppendLine(string.Format("Extract project archive {0}", stProjectPath));
                    // The archive is unpacked into a folder named Temp next to the archive
                    // (C:\Jobs\Temp for C:\Jobs\Plant.projectarchive), which is created if
                    // missing. The destination command does not change this folder.
                    string stDestinationPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(stProjectPath), "Temp");
                    if (!System.IO.Directory.Exists(stDestinationPath))
                    {
                        System.IO.Directory.CreateDirectory(stDestinationPath);
                    }

                    string stExtractAndOverwrite = GetCommand(astCommands, CommandPrefix.EXTRACTADDITIONALFILES);
                    string stOverwriteExisting = GetCommand(astCommands, CommandPrefix.OVERWRITEEXISTINGFILES);

                    // Both extraction flags default to true when their commands are absent; given
                    // values go through Convert.ToBoolean.
                    bool bExtractAdditionalFiles = (stExtractAndOverwrite != string.Empty) ? Convert.ToBoolean(stExtractAndOverwrite) : true;
                    bool bOverwriteExisting = (stOverwriteExisting != string.Empty) ? Convert.ToBoolean(stOverwriteExisting) : true;

                    // Extract Package to a directory
                    project = ProjectArchiveHelper.ExtractProjectArchive(stProjectPath, stDestinationPath, bExtractAdditionalFiles, bOverwriteExisting);
                    // A null project from ExtractProjectArchive is the only failure signal checked
                    // here; exceptions from it fall through to the outer catch as ERROR_FAILED.
                    if (project == null)
                    {
                        logString.AppendLine("Error: Project archive could not be opened. (project == null) -> return ERROR_OPENARCHIVE");
                        msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_OPENARCHIVE);
                        return;
                    }
                }
                else if (stProjectPath.EndsWith(".project"))
                {
                    // Project
                    logString.AppendLine(string.Format("Open project {0}", stProjectPath));
                    try
                    {
                        // The project is opened through the engine's file-open command, as a user
                        // would, and the result is read back as the primary project. A command
                        // that finishes without loading anything leaves it null, which the next
                        // check turns into ERROR_OPENPROJECT.
                        SystemInstances.Engine.CommandManager.ExecuteCommand(Common.GUID_FILEOPENCOMMAND, new string[] { stProjectPath });
                        project = SystemInstances.Engine.Projects.PrimaryProject;
                    }
                    catch (Exception ex)
                    {
                        logString.AppendLine(string.Format("Error: Project could not be opened. ({0}) -> return ERROR_OPENPROJECT", ex.Message));
                        msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_OPENPROJECT);
                        return;
                    }

                    if (project == null)
                    {
                        logString.AppendLine("Error: Project could not be opened. (project == null) -> return ERROR_OPENPROJECT");
                        msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_OPENPROJECT);
                        return;
                    }
                }

                // Derived from the command's path, so for an archive it names the archive file,
                // not the extracted project.
                _stProjectName = System.IO.Path.GetFileNameWithoutExtension(stProjectPath);

                // Register project handle
                _nProjectHandle = project.Handle;

                if (stDeviceDesc != null && stDeviceDesc != string.Empty)
                {
                    // Install device description
                    if (!System.IO.File.Exists(stDeviceDesc))
                    {
                        logString.AppendLine("Error: Invalid device description path -> return ERROR_INVALIDDEVDESCPATH");
                        msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_INVALIDDEVDESCPATH);
                        return;
                    }

                    try
                    {
                        // Installs the description the pre-3.5.10 way. A null identification and
                        // an exception both map to ERROR_INSTALLDEVDESC, and on either path no
                        // device is updated.
                        _deviceId = DeviceHelper.InstallDeviceOld(stDeviceDesc);
                        if (_deviceId == null)
                        {
                            logString.AppendLine("Error: Device description could not be installed. (deviceId == null) -> return ERROR_INSTALLDEVDESC");
                            msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_INSTALLDEVDESC);
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        logString.AppendLine(string.Format("Error: Device description could not be installed. ({0}) -> return ERROR_INSTALLDEVDESC", ex.Message));
                        msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_INSTALLDEVDESC);
                        return;
                    }

                    // Update device
                    Guid[] tmpList = SystemInstances.ObjectMgr.GetAllObjects(project.Handle);
                    IMetaObjectStub tmpMetaObjectStub = null;

                    List<Guid> plcguids = new List<Guid>();
                    // Collects every top-level device, meaning each object whose type implements
                    // IDeviceObject and whose parent guid is empty.
                    foreach (Guid g in tmpList)
                    {
                        tmpMetaObjectStub = SystemInstances.ObjectMgr.GetMetaObjectStub(project.Handle, g);
                        // DeviceObject und parentGuid == empty --> TopLevelDevice
                        if (typeof(IDeviceObject).IsAssignableFrom(tmpMetaObjectStub.ObjectType) && tmpMetaObjectStub.ParentObjectGuid == Guid.Empty)
                        {
                            //Add this device to the list of connectable devices
                            plcguids.Add(g);
                        }
                    }

                    // Subscribed only for the device update loop, so OnObjectAdded and
                    // OnObjectRemoved record the modules that UpdateDevice replaces. Each exit
                    // from this branch removes both handlers again.
                    SystemInstances.ObjectMgr.ObjectAdded += new ObjectEventHandler(OnObjectAdded);
                    SystemInstances.ObjectMgr.ObjectRemoved += new ObjectRemovedEventHandler(OnObjectRemoved);

                    foreach (Guid guid in plcguids)
                    {
                        try
                        {
                            IMetaObject metaObject = SystemInstances.ObjectMgr.GetObjectToRead(project.Handle, guid);
                            IDeviceObject deviceObject = metaObject.Object as IDeviceObject;
                            // Only devices with the same Id and Type as the installed description
                            // are updated; all others are skipped.
                            if (deviceObject.DeviceIdentification.Id != _deviceId.Id || deviceObject.DeviceIdentification.Type != _deviceId.Type)
                            {
                                // the device id (vendor id + product code) have to be the same; revision and serial number are stored in the project
                                continue;
                            }
                            // App name vor update ermitteln
                            ITargetSettings targetSettings = SystemInstances.TargetSettingsMgr.Settings.GetTargetSettingsById(_deviceId);
                            if (targetSettings != null)
                            {
                                // The fixed name is read for every matching device, so the last
                                // matching device decides the field's final value.
                                _stFixedAppName = targetSettings.GetStringValue("runtime_features\\fixed_app_name", string.Empty);

                                if (!String.IsNullOrEmpty(_stFixedAppName))
                                {
                                    IStructuredView5 structuredView = SystemInstances.ObjectMgr.GetStructuredView(metaObject.ProjectHandle, Common.GUID_DEVICE_VIEW) as IStructuredView5;
                                    List<Guid> savedAppGuids = new List<Guid>();
                                    // Only the first PlcLogic child is inspected, because of the
                                    // break after it. If one of its applications already has the
                                    // fixed name, the list is emptied and the scan stops;
                                    // otherwise every application is collected. Example with fixed
                                    // name "Main": applications A and B give [A, B] and A is
                                    // renamed, while A followed by Main gives an empty list and no
                                    // change.
                                    foreach (Guid guid2 in metaObject.SubObjectGuids)
                                    {
                                        IMetaObjectStub subObjectStub = SystemInstances.ObjectMgr.GetMetaObjectStub(metaObject.ProjectHandle, guid2);
                                        // Is PlcLogic
                                        if (typeof(IPlcLogicObject).IsAssignableFrom(subObjectStub.ObjectType))
                                        {
                                            //Analyze subnodes
                                            structuredView.GetNode(subObjectStub.ObjectGuid);
                                            foreach (Guid guid3 in subObjectStub.SubObjectGuids)
                                            {
                                                IMetaObjectStub applicationStub = SystemInstances.ObjectMgr.GetMetaObjectStub(metaObject.ProjectHandle, guid3);
                                                if (typeof(IApplicationObject).IsAssignableFrom(applicationStub.ObjectType))
                                                {
                                                    // Is Application object
                                                    if (applicationStub.Name == _stFixedAppName)
                                                    {
                                                        // application already exist with correct name
                                                        savedAppGuids.Clear();
                                                        break;
                                                    }

                                                    savedAppGuids.Add(guid3);
                                                }
                                            }
                                            break;                                                
                                        }
                                    }

                                    // Only the first collected application, savedAppGuids[0], is
                                    // renamed; any others keep their names.
                                    if (savedAppGuids.Count > 0)
                                    {
                                        IMessageService msgService = null;
                                        // save app exists but with different name
                                        try
                                        {
                                            string oldname = SystemInstances.ObjectMgr.GetMetaObjectStub(metaObject.ProjectHandle, savedAppGuids[0]).Name;

                                            // supress messages
                                            msgService = SystemInstances.Engine.MessageService;
                                            // The engine's message service is swapped for a
                                            // CustomMessageService instance for the rename and the
                                            // replace, and the finally puts the captured original
                                            // back. If an exception occurs before the capture,
                                            // msgService is still null and nothing is restored.
                                            SystemInstances.Engine.SetMessageService(new CustomMessageService());

                                            SystemInstances.ObjectMgr.RenameObject(metaObject.ProjectHandle, savedAppGuids[0], _stFixedAppName);

                                            // Project-wide text replace of references qualified by
                                            // the old name: "A.counter" becomes "Main.counter".
                                            // Matching ignores case and whole words, so every
                                            // occurrence of the text is replaced, including one
                                            // inside a longer identifier.
                                            FindReplace.Singleton.FindWhat = oldname + ".";
                                            // name of the new created object
                                            FindReplace.Singleton.ReplaceWith = _stFixedAppName + ".";
                                            FindReplace.Singleton.MatchCase = false;
                                            FindReplace.Singleton.MatchWholeWord = false;
                                            FindReplace.Singleton.SearchUp = false;
                                            FindReplace.Singleton.UseRegularExpressions = false;
                                            FindReplace.Singleton.KeepModifiedObjectsOpen = false;
                                            FindReplace.Singleton.Filter = new EntireProjectSearchFilter();
                                            FindReplace.Singleton.ReplaceAll();
                                        }
                                        catch
                                        {
                                            // This catch returns before the normal unsubscribe
                                            // below, so it removes the object handlers itself.
                                            SystemInstances.ObjectMgr.ObjectAdded -= new ObjectEventHandler(OnObjectAdded);
                                            SystemInstances.ObjectMgr.ObjectRemoved -= new ObjectRemovedEventHandler(OnObjectRemoved);

                                            logString.AppendLine("Error: Update application name failed -> return ERROR_UPDATEAPPNAME");
                                            msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_UPDATEAPPNAME);
                                            return;
                                        }
                                        finally
                                        {
                                            if (msgService != null)
                                            {
                                                // set msg service back
                                                SystemInstances.Engine.SetMessageService(msgService);
                                            }
                                        }
                                    }

                                }
                            }

                            logString.AppendLine(string.Format("Update device {0}", deviceObject.MetaObject.Name));
                            // Cleared before each UpdateDevice call, so modules from a previous
                            // device are not joined with this one.
                            _addedModules.Clear();
                            _removedModules.Clear();
                            _bInUpdateDevice = true;
                            // While UpdateDevice runs, the object handlers fill both dictionaries.
                            // A false result ends the whole command with ERROR_UPDATEDEVICE, and
                            // later devices are not updated.
                            if (!DeviceHelper.UpdateDevice(deviceObject, _deviceId))
                            {
                                _bInUpdateDevice = false;

                                SystemInstances.ObjectMgr.ObjectAdded -= new ObjectEventHandler(OnObjectAdded);
                                SystemInstances.ObjectMgr.ObjectRemoved -= new ObjectRemovedEventHandler(OnObjectRemoved);

                                logString.AppendLine("Error: Update device failed -> return ERROR_UPDATEDEVICE");
                                msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_UPDATEDEVICE);
                                return;
                            }
                            _bInUpdateDevice = false;

                            // Copy mapping from old modules to new modules
                            foreach (string modID in _removedModules.Keys)
                            {
                                // Only module ids present in both dictionaries are handled. A
                                // module that was only removed or only added is left as
                                // UpdateDevice made it.
                                if (_addedModules.ContainsKey(modID))
                                {
                                    try
                                    {
                                        // metaObject is reused for the new module opened for
                                        // modification. The finally writes it back only when
                                        // IsToModify is true, so if GetObjectToModify fails, the
                                        // device object read earlier is not written.
                                        metaObject = SystemInstances.ObjectMgr.GetObjectToModify(project.Handle, _addedModules[modID]);
                                        deviceObject = metaObject.Object as IDeviceObject;
                                        foreach (IParameter6 inputParam in _removedModules[modID].HostParameterSet)
                                        {
                                            // Only parameters with Input, Output or OutputReadOnly
                                            // channels are copied; parameters with any other
                                            // channel type are skipped.
                                            if (inputParam.ChannelType == ChannelType.Input || inputParam.ChannelType == ChannelType.Output || inputParam.ChannelType == ChannelType.OutputReadOnly)
                                            {
                                                foreach (IConnector con in deviceObject.Connectors)
                                                {
                                                    // Only the first child connector of the new module
                                                    // receives the copy, because the break below ends
                                                    // the connector loop after it.
                                                    if (con.ConnectorRole == ConnectorRole.Child)
                                                    {
                                                        //fix for alwaysmapping set in xml for alwaysmapping parameters
                                                        if (con.HostParameterSet is IParameterSet4 && _removedModules[modID].HostParameterSet is IParameterSet4)
                                                        {
                                                            ((IParameterSet4)con.HostParameterSet).AlwaysMapping = ((IParameterSet4)_removedModules[modID].HostParameterSet).AlwaysMapping;
                                                        }

                                                        // Parameters are paired by Id between the old
                                                        // connector's host parameters and the new one's.
                                                        foreach (IParameter6 outputParam in con.HostParameterSet)
                                                        {
                                                            if (inputParam.Id == outputParam.Id)
                                                            {
                                                                // A manually set IEC address is copied together with
                                                                // automatic addressing switched off. An automatic
                                                                // address is left for the new module to assign.
                                                                if (!inputParam.IoMapping.AutomaticIecAddress)
                                                                {
                                                                    //Copy IecAddress from old module
                                                                    outputParam.IoMapping.AutomaticIecAddress = inputParam.IoMapping.AutomaticIecAddress;
                                                                    outputParam.IoMapping.IecAddress = inputParam.IoMapping.IecAddress;
                                                                }

                                                                // The old description text is re-created in the new
                                                                // device's own string table and assigned. When that
                                                                // table is null, the description is not copied.
                                                                IStringTable table = ((IParameterSet2)deviceObject.DeviceParameterSet).StringTable;
                                                                if (table != null)
                                                                {
                                                                    IStringRef newRef = table.CreateStringRef(string.Empty, string.Empty, inputParam.Description);
                                                                    outputParam.SetDescription(newRef);
                                                                }

                                                                // Each variable mapping of the old parameter is
                                                                // added to the new one; mappings already on the new
                                                                // parameter are not removed first.
                                                                for (int i = 0; i < inputParam.IoMapping.VariableMappings.Count; i++)
                                                                {
                                                                    //Copy IecVariables from old module
                                                                    outputParam.IoMapping.VariableMappings.AddMapping(inputParam.IoMapping.VariableMappings[i].Variable, inputParam.IoMapping.VariableMappings[i].CreateVariable);
                                                                }

                                                                // Stops at the first parameter with a matching Id,
                                                                // so any later parameter with the same Id is not
                                                                // filled.
                                                                break;
                                                            }
                                                        }
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch
                                    {
                                    }
                                    finally
                                    {
                                        // Exceptions while copying one module are swallowed in the
                                        // empty catch, so the other modules and devices still
                                        // proceed. Whatever was changed before the failure is
                                        // still written back here.
                                        if (metaObject != null && metaObject.IsToModify)
                                        {
                                            SystemInstances.ObjectMgr.SetObject(metaObject, true, null);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception for any one device aborts the whole command with
                            // ERROR_UPDATEDEVICE, after the flag and both object handlers are
                            // reset.
                            _bInUpdateDevice = false;

                            SystemInstances.ObjectMgr.ObjectAdded -= new ObjectEventHandler(OnObjectAdded);
                            SystemInstances.ObjectMgr.ObjectRemoved -= new ObjectRemovedEventHandler(OnObjectRemoved);

                            logString.AppendLine(string.Format("Error: Update device failed. ({0}) -> return ERROR_UPDATEDEVICE", ex.Message));
                            msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_UPDATEDEVICE);
                            return;
                        }
                    }

                    // Removing with a new delegate instance works because delegates compare equal
                    // when their target and method match.
                    SystemInstances.ObjectMgr.ObjectAdded -= new ObjectEventHandler(OnObjectAdded);
                    SystemInstances.ObjectMgr.ObjectRemoved -= new ObjectRemovedEventHandler(OnObjectRemoved);

                    // Update device names
                    try
                    {
                        // Runs once after all matching devices are updated. Names and parameter
                        // descriptions each have their own error code if they fail.
                        DeviceHelper.UpdateTopLevelDeviceNames(project.Handle, _deviceId);
                    }
                    catch (Exception ex)
                    {
                        logString.AppendLine(string.Format("Error: Update device names failed. ({0}) -> return ERROR_UPDATEDEVICENAMES", ex.Message));
                        msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_UPDATEDEVICENAMES);
                        return;
                    }

                    // Update device parameter descriptions
                    try
                    {
                        DeviceHelper.UpdateTopLevelDeviceParameterDescriptions(project.Handle, _deviceId);
                    }
                    catch (Exception ex)
                    {
                        logString.AppendLine(string.Format("Error: Update parameter descriptions failed. ({0}) -> return ERROR_UPDATEPARAMETERDESCRIPTIONS", ex.Message));
                        msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_UPDATEPARAMETERDESCRIPTIONS);
                        return;
                    }
                }
                else
                {
                    // no valid device description
                    // currently no actions are taken for this case
                    // CoDeSys will expand to the last valid project location
                    // To make behavior deterministic, everything but valid device descriptions should be skipped
                    logString.AppendLine("No device description file specified in CopyData");
                }

                // Save the project
                if (SystemInstances.Engine.Projects.PrimaryProject.Dirty)
                {
                    try
                    {
                        // Saves through the engine's save command, and only when the primary
                        // project is dirty. A failed save is reported as ERROR_SAVEPROJECT, and
                        // the archive flag and dirty subscription below are then skipped.
                        SystemInstances.Engine.CommandManager.ExecuteCommand(Common.GUID_FILESAVECOMMAND, new string[0]);
                    }
                    catch
                    {
                        logString.AppendLine("Error: Project could not be saved -> return ERROR_SAVEPROJECT");
                        msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_SAVEPROJECT);
                        return;
                    }
                }

                // Only after the project has been opened, updated and saved does the archive count
                // as out of date, so a later close of it triggers the export in OnProjectClosing.
                this._bArchiveUpToDate = false;
                // Register primary dirty changed event to get informed, when the project was modified
                // This is used to detect if the project is saved or not
                SystemInstances.Engine.Projects.PrimaryProject.DirtyChanged += new ProjectChangedEventHandler(OnPrimaryProjectDirtyChanged);

                logString.AppendLine("Success -> return NO_ERROR");
                // NO_ERROR is set only when every step above has passed; every earlier return has
                // already set an error code.
                msg.Result = new IntPtr((int)CoDeSysErrorIds.NO_ERROR);
            }
            catch (Exception ex)
            {
                // Catches anything not handled by the inner checks, including null references and
                // conversion errors, and reports it as ERROR_FAILED with the message in the log.
                logString.AppendLine("Error: Failed -> return ERROR_FAILED - " + ex.Message);
                msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_FAILED);
            }
            finally
            {
                // Runs on every exit, including each early return, so the log always describes the
                // message handled last.
                if (_bWriteLog)
                {
                    // Write log file 
                    System.IO.File.WriteAllText(System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "EvbeRex.log"), logString.ToString());
                }
            }
        }

        /// <summary>
        /// Handles one command for hosts from 3.5.10 on, with the same steps and error codes as
        /// HandleCopyDataMsgOld. In addition it switches version selection to conversion mode
        /// around the open, waits for libraries to load both after opening and after saving,
        /// installs the device with InstallDeviceNew, and pauses one second afterwards.
        /// </summary>
        private void HandleCopyDataMsgNew(ref Message msg)
        {
            // Create log file string for debugging
            StringBuilder logString = new StringBuilder();
            // Declared outside the try so the finally can restore the default mode on every exit,
            // including the early returns.
            IVersionCompatibilityManager3 versionCompatibilityManager = null;
            try
            {
                // Extract string from message
                CopyDataStruct st = (CopyDataStruct)msg.GetLParam(typeof(CopyDataStruct));
                // Same UTF-16 decoding as in HandleCopyDataMsgOld; the bytes must be copied before
                // the handler returns.
                byte[] strbyte = new byte[st.cbData];
                System.Runtime.InteropServices.Marshal.Copy(st.data, strbyte, 0, st.cbData);
                string stCmd = Encoding.Unicode.GetString(strbyte);

                logString.AppendLine("Message WM_COPYDATA received:");
                logString.AppendLine(stCmd);
                logString.AppendLine("");

                // An empty payload stops here with ERROR_INVALIDCOMMAND_STRINGEMPTY, before any
                // project is touched.
                if (stCmd == null || stCmd == string.Empty)
                {
                    logString.AppendLine("Error: CopyData is not valid -> return ERROR_INVALIDCOMMAND_STRINGEMPTY");
                    msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_INVALIDCOMMAND_STRINGEMPTY);
                    return;
                }

                string[] astCommands = stCmd.Split('|');
                if (astCommands.Length == 0)
                {
                    logString.AppendLine("Error: Invalid CopyData length -> return ERROR_INVALIDCOMMAND_LENGTH");
                    msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_INVALIDCOMMAND_LENGTH);
                    return;
                }

                // Missing commands come back as string.Empty from GetCommand.
                string stSaveProject = GetCommand(astCommands, CommandPrefix.SAVEOPENEDPROJECT);
                string stProject = GetCommand(astCommands, CommandPrefix.PROJECT);
                string stProjectArchive = GetCommand(astCommands, CommandPrefix.PROJECTARCHIVE);
                string stDeviceDesc = GetCommand(astCommands, CommandPrefix.DEVDESC);
                string stDestPath = GetCommand(astCommands, CommandPrefix.DESTINATIONFOLDER);

                // Projekt im Editor geöffnet 
                if (SystemInstances.Engine.Projects.PrimaryProject != null)
                {
                    // Absent means save; any value other than "True" or "False" throws and ends in
                    // ERROR_FAILED.
                    bool shouldSaveOpenedProject = (stSaveProject != string.Empty) ? Convert.ToBoolean(stSaveProject) : true;

                    this._bArchiveUpToDate = true;
                    if (shouldSaveOpenedProject)
                    {
                        ProjectHelper.CloseProject(true);
                    }
                    else
                    {
                        ProjectHelper.CloseProject(false);
                    }
                }

                // Still loaded after the close means the close was refused, and the command stops
                // with ERROR_PROJECTLOADED.
                if (SystemInstances.Engine.Projects.PrimaryProject != null)
                {
                    logString.AppendLine("Error: Close project failed -> return ERROR_PROJECTLOADED");
                    msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_PROJECTLOADED);
                    return;
                }

                // Analyze project commands
                string stProjectPath = string.Empty;

                // Exactly one of project and archive must be given.
                if (stProject == null || stProject == string.Empty)
                {
                    if (stProjectArchive == null || stProjectArchive == string.Empty)
                    {
                        logString.AppendLine("Error: No project path specified to open -> return ERROR_INVALIDCOMMAND_PROJECTANDARCHIVEEMPTYORNULL");
                        msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_INVALIDCOMMAND_PROJECTANDARCHIVEEMPTYORNULL);
                        return;
                    }
                }

                if (stProject != null && stProject != string.Empty && stProjectArchive != null && stProjectArchive != string.Empty)
                {
                    logString.AppendLine("Error: Project and project archive path specified. Only one of both is allowed. -> return ERROR_INVALIDCOMMAND_PROJECTANDARCHIVEGIVEN");
                    msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_INVALIDCOMMAND_PROJECTANDARCHIVEGIVEN);
                    return;
                }

                if (stProject != null && stProject != string.Empty)
                {
                    //Project to open specified
                    stProjectPath = stProject;
                }
                else if (stProjectArchive != null && stProjectArchive != string.Empty)
                {
                    //Project archive to extract
                    stProjectPath = stProjectArchive;
                }
                // False for directories and unreadable paths too, which all give
                // ERROR_INVALIDPROJECTPATH.
                if (!System.IO.File.Exists(stProjectPath))
                {
                    logString.AppendLine("Error: Invalid project path. File does not exist. -> return ERROR_INVALIDPROJECTPATH");
                    msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_INVALIDPROJECTPATH);
                    return;
                }

                if (stDeviceDesc != null && stDeviceDesc != string.Empty && !System.IO.File.Exists(stDeviceDesc))
                {
                    logString.AppendLine("Error: Invalid device description path -> return ERROR_INVALIDDEVDESCPATH");
                    msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_INVALIDDEVDESCPATH);
                    return;
                }

                // Validate destination
                if (stDestPath != null && stDestPath != string.Empty)
                {
                    try
                    {
                        if (!System.IO.Directory.Exists(stDestPath))
                        {
                            if (System.IO.Directory.CreateDirectory(stDestPath) == null)
                            {
                                logString.AppendLine("Error: Invalid destination path. -> return ERROR_INVALIDDESTFOLDERPATH");
                                msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_INVALIDDESTFOLDERPATH);
                                return;
                            }
                        }
                    }
                    catch
                    {
                        logString.AppendLine("Error: Invalid destination path. -> return ERROR_INVALIDDESTFOLDERPATH");
                        msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_INVALIDDESTFOLDERPATH);
                        return;
                    }
                }

                // Falls back to the project file's folder when the command gave no destination.
                _stDestPath = (stDestPath != string.Empty) ? stDestPath : System.IO.Path.GetDirectoryName(stProjectPath);


                // set version selection mode to conversion
                if (ComponentManager.Singleton.InstanceFactory.IsSystemInstanceAvailable(typeof(IVersionCompatibilityManager).FullName))
                {
                    // Looked up by interface name only when the host offers that system instance.
                    // If it is missing, or is not an IVersionCompatibilityManager3, the mode
                    // switching and the versioning check are skipped.
                    versionCompatibilityManager = ComponentManager.Singleton.InstanceFactory.GetSystemInstance(typeof(IVersionCompatibilityManager).FullName) as IVersionCompatibilityManager3;
                }
                if (versionCompatibilityManager != null)
                {
                    // Conversion mode is set before the project is opened or extracted, so loading
                    // happens under it. It stays on until Default is restored after success or in
                    // the finally.
                    versionCompatibilityManager.SetVersionSelectionMode(VersionSelectionMode.Conversion);
                }

                IProject project = null;
                // Same case-sensitive choice by extension; a path with neither ending leaves
                // project null, and the handle access below then throws into ERROR_FAILED.
                if (stProjectPath.EndsWith(".projectarchive"))
                {
                    // Project archive

                    // Extract into a temporary directory
                    logString.AppendLine(string.Format("Extract project archive {0}", stProjectPath));
                    string stDestinationPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(stProjectPath), "Temp");
                    if (!System.IO.Directory.Exists(stDestinationPath))
                    {
                        System.IO.Directory.CreateDirectory(stDestinationPath);
                    }

                    string stExtractAndOverwrite = GetCommand(astCommands, CommandPrefix.EXTRACTADDITIONALFILES);
                    string stOverwriteExisting = GetCommand(astCommands, CommandPrefix.OVERWRITEEXISTINGFILES);

                    bool bExtractAdditionalFiles = (stExtractAndOverwrite != string.Empty) ? Convert.ToBoolean(stExtractAndOverwrite) : true;
                    bool bOverwriteExisting = (stOverwriteExisting != string.Empty) ? Convert.ToBoolean(stOverwriteExisting) : true;

                    // Extract Package to a directory
                    project = ProjectArchiveHelper.ExtractProjectArchive(stProjectPath, stDestinationPath, bExtractAdditionalFiles, bOverwriteExisting);
                    // A null result from extraction ends the command with ERROR_OPENARCHIVE.
                    if (project == null)
                    {
                        logString.AppendLine("Error: Project archive could not be opened. (project == null) -> return ERROR_OPENARCHIVE");
                        msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_OPENARCHIVE);
                        return;
                    }
                }
                else if (stProjectPath.EndsWith(".project"))
                {
                    // Project
                    logString.AppendLine(string.Format("Open project {0}", stProjectPath));
                    try
                    {
                        // Opened through the engine's file-open command and then read back as the
                        // primary project.
                        SystemInstances.Engine.CommandManager.ExecuteCommand(Common.GUID_FILEOPENCOMMAND, new string[] { stProjectPath });
                        project = SystemInstances.Engine.Projects.PrimaryProject;
                    }
                    catch (Exception ex)
                    {
                        logString.AppendLine(string.Format("Error: Project could not be opened. ({0}) -> return ERROR_OPENPROJECT", ex.Message));
                        msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_OPENPROJECT);
                        return;
                    }

                    if (project == null)
                    {
                        logString.AppendLine("Error: Project could not be opened. (project == null) -> return ERROR_OPENPROJECT");
                        msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_OPENPROJECT);
                        return;
                    }
                }

                // Before 3.5.14 the project is finished loading directly, and queued library
                // contexts are processed with true only when some are pending. From 3.5.14 on,
                // EnsureAllProjectsLoaded finishes the project and its language-model projects,
                // then the queue is processed with false and polled.
                if (this._activeVersion < new System.Version(3, 5, 14, 0))
                {
                    // codesys version < 3.5.14
                    // old behavior
                    SystemInstances.ObjectMgr.FinishLoadProject(project.Handle);
                    if (SystemInstances.LanguageModelMgr.PendingLibrariesInLoadQueue > 0)
                    {
                        SystemInstances.LanguageModelMgr.ProcessQueuedLibraryPreCompileContexts(true);

                    }


                }
                else
                {
                    EnsureAllProjectsLoaded(); // Processes back-compilation queue

                    SystemInstances.LanguageModelMgr.ProcessQueuedLibraryPreCompileContexts(false);

                    // Must ensure library manager loads all libraries
                    DateTime maxTime = DateTime.Now + MAXIMUM_LIBRARYLOAD_TIMESPAN;
                    // Polls every 50 ms until the queue is empty or 30 seconds pass, about 600
                    // rounds at most. A timeout is not an error, and the command goes on even if
                    // libraries are still pending. Application.DoEvents dispatches pending window
                    // messages, so other handlers of this form can run inside the loop.
                    while (SystemInstances.LanguageModelMgr.PendingLibrariesInLoadQueue > 0
                        && DateTime.Now < maxTime)
                    {
                        System.Threading.Thread.Sleep(50);
                        // Yield to Windows messages so UI will (eventually) update.
                        System.Windows.Forms.Application.DoEvents();
                    }
                }
                // Name and handle are set after loading, so from here on the closing and closed
                // handlers treat this project as the one the command opened.
                _stProjectName = System.IO.Path.GetFileNameWithoutExtension(stProjectPath);

                // Register project handle
                _nProjectHandle = project.Handle;

                // The device steps run only when a device description path was given; otherwise
                // only the log notes it.
                if (stDeviceDesc != null && stDeviceDesc != string.Empty)
                {
                    // Install device description
                    if (!System.IO.File.Exists(stDeviceDesc))
                    {
                        logString.AppendLine("Error: Invalid device description path -> return ERROR_INVALIDDEVDESCPATH");
                        msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_INVALIDDEVDESCPATH);
                        return;
                    }

                    try
                    {
                        // Installs the description with InstallDeviceNew, the install used for
                        // hosts from 3.5.10 on.
                        _deviceId = DeviceHelper.InstallDeviceNew(stDeviceDesc);
                        if (_deviceId == null)
                        {
                            logString.AppendLine("Error: Device description could not be installed. (deviceId == null) -> return ERROR_INSTALLDEVDESC");
                            msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_INSTALLDEVDESC);
                            return;
                        }
                        // wait one second for codesys
                        TimeSpan maxTime = new TimeSpan(0, 0, 0, 1, 0);
                        // Gives the host one second after installation, pumping messages about
                        // every 100 ms, roughly ten rounds, before devices are read. The wait sits
                        // inside the try, so an exception here also maps to ERROR_INSTALLDEVDESC.
                        DateTime startTime = DateTime.Now;

                        while (DateTime.Now - startTime < maxTime)
                        {
                            System.Windows.Forms.Application.DoEvents();
                            System.Threading.Thread.Sleep(100);
                        }


                    }
                    catch (Exception ex)
                    {
                        logString.AppendLine(string.Format("Error: Device description could not be installed. ({0}) -> return ERROR_INSTALLDEVDESC", ex.Message));
                        msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_INSTALLDEVDESC);
                        return;
                    }

                    // Update device
                    Guid[] tmpList = SystemInstances.ObjectMgr.GetAllObjects(project.Handle);
                    IMetaObjectStub tmpMetaObjectStub = null;

                    List<Guid> plcguids = new List<Guid>();
                    // Top-level devices are those implementing IDeviceObject with an empty parent
                    // guid.
                    foreach (Guid g in tmpList)
                    {
                        tmpMetaObjectStub = SystemInstances.ObjectMgr.GetMetaObjectStub(project.Handle, g);
                        // DeviceObject und parentGuid == empty --> TopLevelDevice
                        if (typeof(IDeviceObject).IsAssignableFrom(tmpMetaObjectStub.ObjectType) && tmpMetaObjectStub.ParentObjectGuid == Guid.Empty)
                        {
                            //Add this device to the list of connectable devices
                            plcguids.Add(g);
                        }
                    }

                    // From here until the unsubscribe below, every added or removed device module
                    // is recorded by module id.
                    SystemInstances.ObjectMgr.ObjectAdded += new ObjectEventHandler(OnObjectAdded);
                    SystemInstances.ObjectMgr.ObjectRemoved += new ObjectRemovedEventHandler(OnObjectRemoved);

                    foreach (Guid guid in plcguids)
                    {
                        try
                        {
                            IMetaObject metaObject = SystemInstances.ObjectMgr.GetObjectToRead(project.Handle, guid);
                            IDeviceObject deviceObject = metaObject.Object as IDeviceObject;
                            // Only devices with matching Id and Type are updated; all others are
                            // skipped.
                            if (deviceObject.DeviceIdentification.Id != _deviceId.Id || deviceObject.DeviceIdentification.Type != _deviceId.Type)
                            {
                                // the device id (vendor id + product code) have to be the same; revision and serial number are stored in the project
                                continue;
                            }
                            // App name vor update ermitteln
                            ITargetSettings targetSettings = SystemInstances.TargetSettingsMgr.Settings.GetTargetSettingsById(_deviceId);
                            if (targetSettings != null)
                            {
                                // Read for each matching device; an empty value skips the rename
                                // step for it.
                                _stFixedAppName = targetSettings.GetStringValue("runtime_features\\fixed_app_name", string.Empty);

                                if (!String.IsNullOrEmpty(_stFixedAppName))
                                {
                                    IStructuredView5 structuredView = SystemInstances.ObjectMgr.GetStructuredView(metaObject.ProjectHandle, Common.GUID_DEVICE_VIEW) as IStructuredView5;
                                    List<Guid> savedAppGuids = new List<Guid>();
                                    // Only the first PlcLogic child is scanned. An application
                                    // already named like the fixed name empties the list, and
                                    // otherwise every application found is collected for renaming.
                                    foreach (Guid guid2 in metaObject.SubObjectGuids)
                                    {
                                        IMetaObjectStub subObjectStub = SystemInstances.ObjectMgr.GetMetaObjectStub(metaObject.ProjectHandle, guid2);
                                        // Is PlcLogic
                                        if (typeof(IPlcLogicObject).IsAssignableFrom(subObjectStub.ObjectType))
                                        {
                                            //Analyze subnodes
                                            structuredView.GetNode(subObjectStub.ObjectGuid);
                                            foreach (Guid guid3 in subObjectStub.SubObjectGuids)
                                            {
                                                IMetaObjectStub applicationStub = SystemInstances.ObjectMgr.GetMetaObjectStub(metaObject.ProjectHandle, guid3);
                                                if (typeof(IApplicationObject).IsAssignableFrom(applicationStub.ObjectType))
                                                {
                                                    // Is Application object
                                                    if (applicationStub.Name == _stFixedAppName)
                                                    {
                                                        // application already exist with correct name
                                                        savedAppGuids.Clear();
                                                        break;
                                                    }

                                                    savedAppGuids.Add(guid3);
                                                }
                                            }
                                            break;
                                        }
                                    }

                                    // Renames savedAppGuids[0] only, then fixes references to it
                                    // by text replace.
                                    if (savedAppGuids.Count > 0)
                                    {
                                        IMessageService msgService = null;
                                        // save app exists but with different name
                                        try
                                        {
                                            string oldname = SystemInstances.ObjectMgr.GetMetaObjectStub(metaObject.ProjectHandle, savedAppGuids[0]).Name;

                                            // supress messages
                                            msgService = SystemInstances.Engine.MessageService;
                                            // The original message service is restored in the
                                            // finally whenever it was captured.
                                            SystemInstances.Engine.SetMessageService(new CustomMessageService());

                                            SystemInstances.ObjectMgr.RenameObject(metaObject.ProjectHandle, savedAppGuids[0], _stFixedAppName);

                                            // Case-insensitive and not limited to whole words, so
                                            // "A.x" becomes "Main.x" wherever that text occurs in
                                            // the project.
                                            FindReplace.Singleton.FindWhat = oldname + ".";
                                            // name of the new created object
                                            FindReplace.Singleton.ReplaceWith = _stFixedAppName + ".";
                                            FindReplace.Singleton.MatchCase = false;
                                            FindReplace.Singleton.MatchWholeWord = false;
                                            FindReplace.Singleton.SearchUp = false;
                                            FindReplace.Singleton.UseRegularExpressions = false;
                                            FindReplace.Singleton.KeepModifiedObjectsOpen = false;
                                            FindReplace.Singleton.Filter = new EntireProjectSearchFilter();
                                            FindReplace.Singleton.ReplaceAll();
                                        }
                                        catch
                                        {
                                            // Unsubscribes here because this return skips the
                                            // normal unsubscribe after the device loop.
                                            SystemInstances.ObjectMgr.ObjectAdded -= new ObjectEventHandler(OnObjectAdded);
                                            SystemInstances.ObjectMgr.ObjectRemoved -= new ObjectRemovedEventHandler(OnObjectRemoved);

                                            logString.AppendLine("Error: Update application name failed -> return ERROR_UPDATEAPPNAME");
                                            msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_UPDATEAPPNAME);
                                            return;
                                        }
                                        finally
                                        {
                                            if (msgService != null)
                                            {
                                                // set msg service back
                                                SystemInstances.Engine.SetMessageService(msgService);
                                            }
                                        }
                                    }

                                }
                            }
                            logString.AppendLine(string.Format("Update device {0}", deviceObject.MetaObject.Name));

                            // Both dictionaries are emptied per device so module ids from another
                            // device do not match.
                            _addedModules.Clear();
                            _removedModules.Clear();
                            _bInUpdateDevice = true;
                            // The handlers fill the dictionaries during this call; a false result
                            // aborts with ERROR_UPDATEDEVICE.
                            if (!DeviceHelper.UpdateDevice(deviceObject, _deviceId))
                            {
                                _bInUpdateDevice = false;

                                SystemInstances.ObjectMgr.ObjectAdded -= new ObjectEventHandler(OnObjectAdded);
                                SystemInstances.ObjectMgr.ObjectRemoved -= new ObjectRemovedEventHandler(OnObjectRemoved);

                                logString.AppendLine("Error: Update device failed -> return ERROR_UPDATEDEVICE");
                                msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_UPDATEDEVICE);
                                return;
                            }
                            _bInUpdateDevice = false;

                            // Copy mapping from old modules to new modules
                            foreach (string modID in _removedModules.Keys)
                            {
                                // Only modules both removed and re-added with the same module id
                                // get their old mapping.
                                if (_addedModules.ContainsKey(modID))
                                {
                                    try
                                    {
                                        // Opened for modification; the finally writes it back only
                                        // if it really is modifiable.
                                        metaObject = SystemInstances.ObjectMgr.GetObjectToModify(project.Handle, _addedModules[modID]);
                                        deviceObject = metaObject.Object as IDeviceObject;
                                        foreach (IParameter6 inputParam in _removedModules[modID].HostParameterSet)
                                        {
                                            // Only Input, Output and OutputReadOnly parameters are
                                            // carried over.
                                            if (inputParam.ChannelType == ChannelType.Input || inputParam.ChannelType == ChannelType.Output || inputParam.ChannelType == ChannelType.OutputReadOnly)
                                            {
                                                foreach (IConnector con in deviceObject.Connectors)
                                                {
                                                    // Only the first child connector of the new module
                                                    // is filled, because of the break after it.
                                                    if (con.ConnectorRole == ConnectorRole.Child)
                                                    {
                                                        //fix for alwaysmapping set in xml for alwaysmapping parameters
                                                        if (con.HostParameterSet is IParameterSet4 && _removedModules[modID].HostParameterSet is IParameterSet4)
                                                        {
                                                            ((IParameterSet4)con.HostParameterSet).AlwaysMapping = ((IParameterSet4)_removedModules[modID].HostParameterSet).AlwaysMapping;
                                                        }

                                                        foreach (IParameter6 outputParam in con.HostParameterSet)
                                                        {
                                                            if (inputParam.Id == outputParam.Id)
                                                            {
                                                                // Manual IEC addresses are copied; automatic ones
                                                                // stay as the new module assigns them.
                                                                if (!inputParam.IoMapping.AutomaticIecAddress)
                                                                {
                                                                    //Copy IecAddress from old module
                                                                    outputParam.IoMapping.AutomaticIecAddress = inputParam.IoMapping.AutomaticIecAddress;
                                                                    outputParam.IoMapping.IecAddress = inputParam.IoMapping.IecAddress;
                                                                }

                                                                // The description is copied only when the new
                                                                // device's parameter set has a string table.
                                                                IStringTable table = ((IParameterSet2)deviceObject.DeviceParameterSet).StringTable;
                                                                if (table != null)
                                                                {
                                                                    IStringRef newRef = table.CreateStringRef(string.Empty, string.Empty, inputParam.Description);
                                                                    outputParam.SetDescription(newRef);
                                                                }

                                                                // Old variable mappings are appended to the new
                                                                // parameter one by one.
                                                                for (int i = 0; i < inputParam.IoMapping.VariableMappings.Count; i++)
                                                                {
                                                                    //Copy IecVariables from old module
                                                                    outputParam.IoMapping.VariableMappings.AddMapping(inputParam.IoMapping.VariableMappings[i].Variable, inputParam.IoMapping.VariableMappings[i].CreateVariable);
                                                                }

                                                                break;
                                                            }
                                                        }
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch
                                    {
                                    }
                                    finally
                                    {
                                        // Changes made before a swallowed failure are still saved
                                        // here.
                                        if (metaObject != null && metaObject.IsToModify)
                                        {
                                            SystemInstances.ObjectMgr.SetObject(metaObject, true, null);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception for a device ends the whole command, with the flag and
                            // handlers reset first.
                            _bInUpdateDevice = false;

                            SystemInstances.ObjectMgr.ObjectAdded -= new ObjectEventHandler(OnObjectAdded);
                            SystemInstances.ObjectMgr.ObjectRemoved -= new ObjectRemovedEventHandler(OnObjectRemoved);

                            logString.AppendLine(string.Format("Error: Update device failed. ({0}) -> return ERROR_UPDATEDEVICE", ex.Message));
                            msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_UPDATEDEVICE);
                            return;
                        }
                    }

                    // Normal unsubscribe once every matching device has been updated.
                    SystemInstances.ObjectMgr.ObjectAdded -= new ObjectEventHandler(OnObjectAdded);
                    SystemInstances.ObjectMgr.ObjectRemoved -= new ObjectRemovedEventHandler(OnObjectRemoved);

                    // Update device names
                    try
                    {
                        // Runs after all device updates; a failure gives ERROR_UPDATEDEVICENAMES.
                        DeviceHelper.UpdateTopLevelDeviceNames(project.Handle, _deviceId);
                    }
                    catch (Exception ex)
                    {
                        logString.AppendLine(string.Format("Error: Update device names failed. ({0}) -> return ERROR_UPDATEDEVICENAMES", ex.Message));
                        msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_UPDATEDEVICENAMES);
                        return;
                    }

                    // Update device parameter descriptions
                    try
                    {
                        // A failure here gives ERROR_UPDATEPARAMETERDESCRIPTIONS, and the project
                        // is then not saved.
                        DeviceHelper.UpdateTopLevelDeviceParameterDescriptions(project.Handle, _deviceId);
                    }
                    catch (Exception ex)
                    {
                        logString.AppendLine(string.Format("Error: Update parameter descriptions failed. ({0}) -> return ERROR_UPDATEPARAMETERDESCRIPTIONS", ex.Message));
                        msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_UPDATEPARAMETERDESCRIPTIONS);
                        return;
                    }
                }
                else
                {
                    // no valid device description
                    // currently no actions are taken for this case
                    // CoDeSys will expand to the last valid project location
                    // To make behavior deterministic, everything but valid device descriptions should be skipped
                    logString.AppendLine("No device description file specified in CopyData");
                }

                // Save the project
                if (SystemInstances.Engine.Projects.PrimaryProject.Dirty)
                {
                    try
                    {
                        // Saved only when dirty; a failing save command ends the command with
                        // ERROR_SAVEPROJECT.
                        SystemInstances.Engine.CommandManager.ExecuteCommand(Common.GUID_FILESAVECOMMAND, new string[0]);
                    }
                    catch
                    {
                        logString.AppendLine("Error: Project could not be saved -> return ERROR_SAVEPROJECT");
                        msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_SAVEPROJECT);
                        return;
                    }
                }

                // From now on the project counts as not yet exported, so closing it runs the
                // export command.
                this._bArchiveUpToDate = false;
                // Register primary dirty changed event to get informed, when the project was modified
                // This is used to detect if the project is saved or not
                SystemInstances.Engine.Projects.PrimaryProject.DirtyChanged += new ProjectChangedEventHandler(OnPrimaryProjectDirtyChanged);

                logString.AppendLine("Success -> return NO_ERROR");
                // NO_ERROR is set before the second library load and the versioning check. If
                // either throws, the catch replaces it with ERROR_FAILED.
                msg.Result = new IntPtr((int)CoDeSysErrorIds.NO_ERROR);

                // Library loading runs a second time after saving, with the same version split as
                // after opening.
                if (this._activeVersion < new System.Version(3, 5, 14, 0))
                {
                    // codesys version < 3.5.14
                    // old behavior
                    if (SystemInstances.LanguageModelMgr.PendingLibrariesInLoadQueue > 0)
                    {
                        SystemInstances.LanguageModelMgr.ProcessQueuedLibraryPreCompileContexts(true);

                    }

                }
                else
                {
                    EnsureAllProjectsLoaded(); // Processes back-compilation queue

                    SystemInstances.LanguageModelMgr.ProcessQueuedLibraryPreCompileContexts(false);

                    // Must ensure library manager loads all libraries
                    DateTime maxTime = DateTime.Now + MAXIMUM_LIBRARYLOAD_TIMESPAN;
                    // Same polling as after opening: up to 30 seconds in 50 ms steps while pumping
                    // window messages.
                    while (SystemInstances.LanguageModelMgr.PendingLibrariesInLoadQueue > 0
                        && DateTime.Now < maxTime)
                    {
                        System.Threading.Thread.Sleep(50);
                        // Yield to Windows messages so UI will (eventually) update.
                        System.Windows.Forms.Application.DoEvents();
                    }
                }

                // reset version selection mode to default and perform versioning
                if (versionCompatibilityManager != null)
                {
                    // After loading, Default mode is restored and CheckVersioning runs on the
                    // primary project. The finally sets Default once more on every exit.
                    versionCompatibilityManager.SetVersionSelectionMode(VersionSelectionMode.Default);
                    versionCompatibilityManager.CheckVersioning(SystemInstances.Engine.Projects.PrimaryProject.Handle);
                }
            }
            catch (Exception ex)
            {
                // Anything thrown in the steps above, including in the versioning check, is
                // reported as ERROR_FAILED.
                logString.AppendLine("Error: Failed -> return ERROR_FAILED - " + ex.Message);
                msg.Result = new IntPtr((int)CoDeSysErrorIds.ERROR_FAILED);
            }
            finally
            {
                // reset version selection mode to default
                if (versionCompatibilityManager != null)
                {
                    // Guarantees Default mode even when the command returned early or threw after
                    // conversion mode was set.
                    versionCompatibilityManager.SetVersionSelectionMode(VersionSelectionMode.Default);
                }

                // Written on every exit, so the log always holds the last command's trace.
                if (_bWriteLog)
                {
                    // Write log file 
                    System.IO.File.WriteAllText(System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "EvbeRex.log"), logString.ToString());
                }
            }
        }

        /// <summary>
        /// Hooks engine, project and command events once all system instances exist; OnExiting
        /// removes exactly this set.
        /// </summary>
        private void OnAllSystemInstancesCreated(object sender, EventArgs e)
        {
            // Register some events to handling status changing
            SystemInstances.Engine.UIReady += new EngineStateHandler(OnUIReady);
            // The two project events and the two command events below watch the project opened by
            // a command and handle its export.
            SystemInstances.Engine.Exiting += new EngineStateHandler(OnExiting);
            SystemInstances.ObjectMgr.ProjectClosing += new ProjectClosingEventHandler(OnProjectClosing);
            SystemInstances.ObjectMgr.ProjectClosed += new ProjectClosedEventHandler(OnProjectClosed);
            SystemInstances.Engine.CommandManager.CommandExecuting += new EventHandler<CommandExecutingEventArgs>(OnCommandExecuting);
            SystemInstances.Engine.CommandManager.CommandRaisedException += new EventHandler<CommandExceptionEventArgs>(OnCommandRaisedException);
        }

        /// <summary>
        /// Runs when the host UI is ready. It picks the closing hook by version and then posts the
        /// registered message to the broadcast handle, with the frame handle as wParam and this
        /// form's handle as lParam, giving any listener the window to send WM_COPYDATA to.
        /// Exceptions are swallowed; for example, if the frame is not a Form, the cast gives null
        /// and the announcement is skipped.
        /// </summary>
        private void OnUIReady()
        {
            try
            {
                // Before 3.5.14 the frame's Form is found from its window handle and its
                // cancelable FormClosing event is used. From 3.5.14 the engine's MainFormClosing
                // event is used instead; its handler takes plain EventArgs, so it saves and closes
                // directly instead of cancelling.
                if (this._activeVersion < new System.Version(3, 5, 14, 0))
                {
                    // before v3.5.14 (3.5.12)
                    (Control.FromHandle(SystemInstances.FrameForm.Handle) as Form).FormClosing += OnMainFormClosing;
                }
                else
                {
                    // after v3.5.14 (3.5.15, 3.5.17)
                    SystemInstances.Engine.Frame.MainFormClosing += OnFrameMainFormClosing;
                }
                // Post message to make registration
                PostMessage(new IntPtr(0xFFFF), _uiRemoteMessage, SystemInstances.FrameForm.Handle, Handle);
            }
            catch
            {
            }
        }


        /// <summary>
        /// Removes the handlers added in OnAllSystemInstancesCreated when the engine exits.
        /// </summary>
        private void OnExiting()
        {
            // Unregister the events
            SystemInstances.Engine.UIReady -= new EngineStateHandler(OnUIReady);
            // Fresh delegate instances remove the earlier ones because delegate equality compares
            // target and method.
            SystemInstances.Engine.Exiting -= new EngineStateHandler(OnExiting);
            SystemInstances.ObjectMgr.ProjectClosing -= new ProjectClosingEventHandler(OnProjectClosing);
            SystemInstances.ObjectMgr.ProjectClosed -= new ProjectClosedEventHandler(OnProjectClosed);
            SystemInstances.Engine.CommandManager.CommandExecuting -= new EventHandler<CommandExecutingEventArgs>(OnCommandExecuting);
            SystemInstances.Engine.CommandManager.CommandRaisedException -= new EventHandler<CommandExceptionEventArgs>(OnCommandRaisedException);
        }

        /// <summary>
        /// Handles exiting the software
        /// </summary>
        private void OnMainFormClosing(object sender, FormClosingEventArgs e)
        {
            // Only handle this event, if the opened project was opened by scripting,
            // is archive up-to-date yet and the timerelapse is not started/finished
            if (SystemInstances.Engine.Projects.PrimaryProject != null && SystemInstances.Engine.Projects.PrimaryProject.Handle == _nProjectHandle && !_bArchiveUpToDate && !this._bInTimerElapsed)
            {
                // Cancel closing software
                e.Cancel = true;

                // Start a timer
                // Close with timer is neccessary, because if close the software without the timer workaround,
                // the software crashs at the end, because it tries to close the already disposed form "Export project as ...".

                // This window appears, because the event handler for updating the archive (HandleCommandExecuted arg.CommandGuid==GUID_FILESAVECOMMAND) is not called,
                // because the event is the same as the close command which is suspended until this event has finished.
                // Because it is not called, the command that opens "Export project as ..." window is also not called, but the window should appear,
                // because the save command "think" the project is new.

                _closeTimer = new Timer();
                // One-second delay before the retry in OnTimerElapsed. Each cancelled close
                // creates a new timer, and the _bInTimerElapsed check keeps the exit issued by
                // that retry from being cancelled again.
                _closeTimer.Interval = 1000;
                _closeTimer.Tick += new EventHandler(OnTimerElapsed);
                _closeTimer.Start();
            }
            else
            {
                // Exit engine
                e.Cancel = false;
            }
        }

        /// <summary>
        /// Handles exiting the software
        /// </summary>
        private void OnFrameMainFormClosing(object sender, EventArgs e)
        {
            // Only handle this event, if the opened project was opened by scripting,
            // is archive up-to-date yet and the timerelapse is not started/finished
            if (SystemInstances.Engine.Projects.PrimaryProject != null && SystemInstances.Engine.Projects.PrimaryProject.Handle == _nProjectHandle && !_bArchiveUpToDate && !this._bInTimerElapsed)
            {
                // Hosts from 3.5.14: saves and then closes the project. The close raises
                // OnProjectClosing, which runs the export while _bArchiveUpToDate is still false.
                SystemInstances.Engine.CommandManager.ExecuteCommand(Common.GUID_FILESAVECOMMAND, new string[0]);
                SystemInstances.Engine.CommandManager.ExecuteCommand(Common.GUID_FILECLOSECOMMAND, new string[0]);
            }
        }

        /// <summary>
        /// Handles the one tick of the timer started by OnMainFormClosing. The flag is set first so
        /// the closing handlers let the coming commands pass.
        /// </summary>
        private void OnTimerElapsed(object sender, EventArgs e)
        {
            _bInTimerElapsed = true;
            try
            {
                // The timer is stopped and detached before the commands run, so a slow save or
                // close cannot cause a second tick.
                _closeTimer.Stop();
                _closeTimer.Tick -= new EventHandler(OnTimerElapsed);
                _closeTimer = null;

                // Close project
                SystemInstances.Engine.CommandManager.ExecuteCommand(Common.GUID_FILESAVECOMMAND, new string[0]);
                // The close raises OnProjectClosing, which runs the export; if the export fails,
                // that handler cancels the close and the project stays open.
                SystemInstances.Engine.CommandManager.ExecuteCommand(Common.GUID_FILECLOSECOMMAND, new string[0]);

                // Exit engine
                if (SystemInstances.Engine.Projects.PrimaryProject == null)
                {
                    // The host is exited only when the close really removed the primary project,
                    // so a failed export leaves the host running.
                    SystemInstances.Engine.CommandManager.ExecuteCommand(Common.GUID_FILEEXITCOMMAND, new string[0]);
                }
            }
            finally
            {
                // Reset in finally so a failing command does not leave the closing handlers
                // permanently bypassed.
                _bInTimerElapsed = false;
            }
        }

        /// <summary>
        /// Handles that the primary project has been changed
        /// This method is called, when the command for updating has been inhibited
        /// </summary>
        private void OnPrimaryProjectDirtyChanged(IProject project)
        {
            // Project dirty and archive up-to-date indicates
            // project not equals archive
            if (project.Dirty == true)
            {
                // Only a change to dirty clears the flag; becoming clean again does not set it
                // back to true.
                this._bArchiveUpToDate = false;
            }
        }

        /// <summary>
        /// Handles closing projects by the user
        /// </summary>
        private void OnProjectClosing(object sender, ProjectClosingEventArgs e)
        {
            // Only handle this event, if the opened project was opened by scripting and update command is inhibited
            // helper variable == false, if update command has been inhibited
            if (e.ProjectHandle == _nProjectHandle && !_bArchiveUpToDate)
            {
                // Close when export command has successfully executed
                try
                {
                    // Both fields are set before the command runs, because
                    // OnCommandRaisedException reads them while the command executes.
                    _bSuppressCommandErrorMessage = true;
                    _exportCommandException = null;

                    // Runs the export archive command with no arguments. Its errors come back
                    // through OnCommandRaisedException rather than as a message to the user.
                    SystemInstances.Engine.CommandManager.ExecuteCommand(RenveniaExportArchiveCommand.Guid, new string[0]);

                    // A stored exception means the export failed. e.Cancel receives it and aborts
                    // the close; with no exception the close continues.
                    if (_exportCommandException != null)
                    {
                        // Cancel closing
                        e.Cancel(_exportCommandException);
                    }
                }
                finally
                {
                    // Cleared whatever happens, so later failures of the same command are shown to
                    // the user again.
                    _bSuppressCommandErrorMessage = false;
                    _exportCommandException = null;
                }
            }
        }

        /// <summary>
        /// Clears the state tied to the project a command opened once that project has closed;
        /// other projects are ignored.
        /// </summary>
        private void OnProjectClosed(object sender, ProjectClosedEventArgs e)
        {
            // Only handle this event, if the opened project was opened by scripting
            if (e.ProjectHandle == _nProjectHandle)
            {
                // The device description installed by the command is uninstalled together with its
                // project.
                if (_deviceId != null)
                {
                    // Uninstall device!
                    DeviceHelper.UninstallDevice(_deviceId);
                }

                // _nProjectHandle returns to -1, the value used when no project was opened by a
                // command, so events for later projects no longer match.
                _stDestPath = string.Empty;
                _stProjectName = string.Empty;
                _deviceId = null;
                _nProjectHandle = -1;
            }
        }

        /// <summary>
        /// Command which is opened when the save command is triggered
        /// </summary>
        private void OnCommandExecuting(object sender, CommandExecutingEventArgs e)
        {
            // Only handle this event, if the opened project was opened by scripting
            if (e.CommandGuid == Common.GUID_FILECLOSECOMMAND && SystemInstances.Engine.Projects.PrimaryProject != null && SystemInstances.Engine.Projects.PrimaryProject.Handle == _nProjectHandle && SystemInstances.Engine.Projects.PrimaryProject.Dirty)
            {
                // try to save opened project
                SystemInstances.Engine.CommandManager.ExecuteCommand(Common.GUID_FILESAVECOMMAND, new string[0]);
            }
        }

        /// <summary>
        /// Intercepts only the export command's exceptions, and only while OnProjectClosing runs
        /// it; all others are shown as usual.
        /// </summary>
        private void OnCommandRaisedException(object sender, CommandExceptionEventArgs e)
        {
            if (e.CommandGuid == RenveniaExportArchiveCommand.Guid && _bSuppressCommandErrorMessage)
            {
                // The message is suppressed first and the exception kept for OnProjectClosing to
                // cancel the close with.
                e.SuppressMessage();
                _exportCommandException = e.Exception;
            }
        }

        /// <summary>
        /// Records each device added while subscribed whose identification is a module
        /// identification, keyed by module id.
        /// </summary>
        private void OnObjectAdded(object sender, ObjectEventArgs e)
        {
            IMetaObjectStub objectMetaStub = SystemInstances.ObjectMgr.GetMetaObjectStub(e.ProjectHandle, e.ObjectGuid);
            // The stub's ObjectType is checked before the full object is read, so objects that are
            // not devices are never loaded.
            if (typeof(IDeviceObject).IsAssignableFrom(objectMetaStub.ObjectType))
            {
                IDeviceObject deviceObject = SystemInstances.ObjectMgr.GetObjectToRead(e.ProjectHandle, e.ObjectGuid).Object as IDeviceObject;
                if (deviceObject.DeviceIdentification is IModuleIdentification)
                {
                    IModuleIdentification modIdentification = deviceObject.DeviceIdentification as IModuleIdentification;
                    // Dictionary.Add throws ArgumentException if the same module id is added twice
                    // before the dictionaries are cleared.
                    _addedModules.Add(modIdentification.ModuleId, e.ObjectGuid);
                }
            }
        }

        /// <summary>
        /// Records each removed device module with its first child connector, read from the removed
        /// object carried in the event arguments.
        /// </summary>
        private void OnObjectRemoved(object sender, ObjectRemovedEventArgs e)
        {
            // The event carries the removed meta object, so the device is read from it rather than
            // looked up by guid.
            if (e.MetaObject.Object is IDeviceObject)
            {
                IDeviceObject deviceObject = e.MetaObject.Object as IDeviceObject;
                if (deviceObject.DeviceIdentification is IModuleIdentification)
                {
                    foreach (IConnector conn in deviceObject.Connectors)
                    {
                        // Only the first child connector is kept; a module without one is not
                        // recorded, and its mapping is not copied.
                        if (conn.ConnectorRole == ConnectorRole.Child)
                        {
                            IModuleIdentification modIdentification = deviceObject.DeviceIdentification as IModuleIdentification;
                            // A duplicate module id among removed modules makes Add throw
                            // ArgumentException.
                            _removedModules.Add(modIdentification.ModuleId, conn);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns if the project has already been loaded
        /// </summary>
        /// <param name="proj">the project</param>
        /// <returns>the information if the project has already been loaded</returns>
        private static bool IsProjectLoaded(IProject proj)
        {
            // A null project counts as not loaded.
            if (proj == null)
            {
                return false;
            }

            int remainingObjCount;
            // Asks the object manager whether loading has finished; the count of remaining objects
            // is discarded.
            return SystemInstances.ObjectMgr.IsLoadProjectFinished(proj.Handle, out remainingObjCount);
        }

        /// <summary>
        /// Finishes loading the primary project and then every open project providing a language
        /// model, using a worklist of handle to loaded flag. Example: primary P with open library
        /// projects L1 and L2 loads P and adds L1 and L2, then loads L1, then L2, and the fourth
        /// round finds nothing and ends. Each handle enters the table once and is marked loaded
        /// once, so the loop ends.
        /// </summary>
        private static void EnsureAllProjectsLoaded()
        {
            IProject primaryProject = SystemInstances.Engine.Projects.PrimaryProject;
            if (primaryProject == null)
                return;

            // Only ensure primary project and recursively all open, language model providing references are loaded

            Hashtable loadedProjects = new Hashtable();
            // The primary project starts as the only entry, marked not yet loaded.
            loadedProjects[primaryProject.Handle] = false;

            // Each round loads one unloaded project and may add newly discovered ones.
            while (true)
            {
                int nextLoadProjectHandle = -1;

                // Find next load project
                foreach (DictionaryEntry entry in loadedProjects)
                {
                    // The search breaks at the first unloaded entry, before the table is changed,
                    // so the enumeration never sees a modification.
                    if (!(bool)entry.Value)
                    {
                        nextLoadProjectHandle = (int)entry.Key;
                        break;
                    }
                }
                // All entries marked true means every known project is loaded.
                if (nextLoadProjectHandle < 0)
                    break; // No more projects left to load
                // The handle is resolved back to the project object for FinishLoadProject.
                IProject curProject = SystemInstances.Engine.Projects.GetProjectByHandle(nextLoadProjectHandle);

                // Load the project. This call will process the back-compilation queue.
                SystemInstances.ObjectMgr.FinishLoadProject(curProject.Handle);
                // Marked loaded right after FinishLoadProject, so the entry is never picked again.
                loadedProjects[curProject.Handle] = true;

                // Open projects with the ProvidesLanguageModel attribute join the worklist once
                // each; handles already present keep their flag.
                foreach (IProject openProject in SystemInstances.Engine.Projects.Projects)
                {
                    if (openProject.HasAttribute(ProjectAttributes.ProvidesLanguageModel) && !loadedProjects.ContainsKey(openProject.Handle))
                    {
                        loadedProjects[openProject.Handle] = false;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the command with the specific prefix
        /// </summary>
        private static string GetCommand(string[] astCommands, string stPrefix)
        {
            // Returns the value of the first entry starting with the prefix, with the prefix
            // removed. Example: prefix "X:" over ["A:1", "X:foo"] gives "foo". Later entries with
            // the same prefix are ignored.
            foreach (string cmd in astCommands)
            {
                if (cmd.StartsWith(stPrefix))
                {
                    // Only the prefix is cut off; the rest is returned unchanged, including any
                    // surrounding spaces.
                    return cmd.Remove(0, stPrefix.Length);
                }
            }

            // Absent commands give string.Empty, which the callers treat as "not given" and which
            // makes each boolean flag default to true.
            return string.Empty;
        }
        #endregion
    }

    #endregion
}
