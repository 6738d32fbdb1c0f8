// Stand-in for the host environment's engine: the main frame with its menu, the command manager,
// the message service, user options and the start of the host. Not the real host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using _3S.CoDeSys.Core;
using _3S.CoDeSys.Core.Commands;
using _3S.CoDeSys.Core.Components;
using _3S.CoDeSys.Core.Objects;
using _3S.CoDeSys.Core.Options;
using _3S.CoDeSys.Core.Views;
using _3S.CoDeSys.OnlineUI;
using _3S.CoDeSys.VersionCompatibilityManager;

namespace _3S.CoDeSys.Core.SystemInstances
{
    public static class Engine
    {
        private static IMessageService s_messageService = new HostMessageService();

        public static IProjectManager Projects { get; } = new ProjectManager();
        public static ICommandManager2 CommandManager { get; } = new HostCommandManager();
        public static IEditorManager EditorManager { get; } = new HostEditorManager();
        public static IFrame Frame { get { return MainFrame.Instance; } }
        public static IMessageService MessageService { get { return s_messageService; } }
        public static event EngineStateHandler UIReady;
        public static event EngineStateHandler Exiting;

        public static void SetMessageService(IMessageService messageService) { s_messageService = messageService; }

        public static IProgressCallback StartLengthyOperation() { return new HostProgress(); }

        internal static void RaiseUIReady() { if (UIReady != null) UIReady(); }
        internal static void RaiseExiting() { if (Exiting != null) Exiting(); }
    }

    public static class FrameForm
    {
        public static IntPtr Handle { get { return MainFrame.Instance.Handle; } }
    }

    public static class OptionStorage
    {
        public static IOptionKey GetRootKey(OptionRoot root) { return new OptionKey(root, string.Empty); }
    }
}

namespace _3S.CoDeSys.Core
{
    using _3S.CoDeSys.Core.SystemInstances;

    /// <summary>Starts the stand-in host: components, system instances and the main frame.</summary>
    public static class Host
    {
        public static Form Start(string stVersions)
        {
            ComponentManager.Singleton.Start(stVersions);
            MainFrame.Instance = new MainFrame();
            return MainFrame.Instance;
        }
    }

    internal class HostMessageService : IMessageService
    {
        /// <summary>
        /// Messages are only written to the console in this stub, whereas the real message service
        /// shows them to the user in a dialog.
        /// </summary>
        public void Error(string stMessage) { Console.WriteLine("Error: " + stMessage); }
        public void Information(string stMessage) { Console.WriteLine("Information: " + stMessage); }
        public void Warning(string stMessage) { Console.WriteLine("Warning: " + stMessage); }

        public PromptResult Prompt(string stMessage, object[] items, PromptChoice choice, PromptResult defaultResult, out bool[] selection)
        {
            // The items are never shown in this stub, so every entry of the selection stays false;
            // the real prompt lets the user pick among them.
            selection = new bool[items.Length];
            return Prompt(stMessage, choice, defaultResult);
        }

        /// <summary>No user sits at the stand-in: every prompt takes its default answer.</summary>
        public PromptResult Prompt(string stMessage, PromptChoice choice, PromptResult defaultResult)
        {
            Console.WriteLine("Prompt: " + stMessage + " -> " + defaultResult);
            return defaultResult;
        }
    }

    internal class HostProgress : IProgressCallback2
    {
        public bool Abortable { get; set; }
        /// <summary>
        /// Aborting is always false in this stub and the progress methods display nothing, unlike
        /// the real host, which shows the progress of a lengthy operation and reports when the user
        /// aborts it.
        /// </summary>
        public bool Aborting { get { return false; } }
        public void NextTask(string stTask, int nSteps, string stUnit) { }
        public void TaskProgress(string stItem) { }
        public void TaskProgressAbsolute(string stItem, int nStep) { }
        public void Finish() { }
    }

    internal class HostEditorManager : IEditorManager
    {
        /// <summary>The stand-in opens no editors, so there is nothing to write back.</summary>
        public void SaveAllEditors(bool bForce) { }
    }

    internal class HostCommandManager : ICommandManager2
    {
        internal static readonly Guid OPEN = new Guid("{9D09E965-6254-46fd-9C21-B27FD2E97B52}");
        internal static readonly Guid CLOSE = new Guid("{7B7D5056-5CD3-4132-9E49-D64781BF4A7C}");
        internal static readonly Guid SAVE = new Guid("{0E1415D3-E28C-46ec-93B1-10A1D470F9DF}");
        internal static readonly Guid EXIT = new Guid("{CAA0EF1F-6563-49ae-B0E0-80095FB233EF}");

        private readonly Dictionary<Guid, ICommand> _commands = new Dictionary<Guid, ICommand>();

        public event EventHandler<CommandExecutingEventArgs> CommandExecuting;
        public event EventHandler<CommandExceptionEventArgs> CommandRaisedException;

        internal ICommand GetCommand(Guid commandGuid)
        {
            ICommand command;
            if (!_commands.TryGetValue(commandGuid, out command))
            {
                command = (ICommand)ComponentManager.Singleton.CreateInstance(commandGuid);
                _commands[commandGuid] = command;
            }
            return command;
        }

        /// <summary>
        /// Runs a host or plug-in command. A command's exception is reported to the handlers and then
        /// to the user unless a handler suppressed it; it does not reach the caller.
        /// </summary>
        public void ExecuteCommand(Guid commandGuid, string[] arguments)
        {
            if (CommandExecuting != null)
                CommandExecuting(this, new CommandExecutingEventArgs(commandGuid));
            try
            {
                ProjectManager projects = (ProjectManager)Engine.Projects;
                if (commandGuid == OPEN)
                {
                    if (projects.PrimaryProject != null && !projects.PrimaryProject.Close())
                        return;
                    projects.Open(arguments[0]);
                }
                else if (commandGuid == CLOSE)
                {
                    Project project = (Project)projects.PrimaryProject;
                    if (project != null && !project.Close())
                        throw project.CloseRefusal;
                }
                else if (commandGuid == SAVE)
                {
                    if (projects.PrimaryProject != null)
                        projects.PrimaryProject.Save();
                }
                else if (commandGuid == EXIT)
                {
                    MainFrame.Instance.Close();
                }
                else
                {
                    GetCommand(commandGuid).ExecuteBatch(arguments);
                }
            }
            catch (Exception ex)
            {
                CommandExceptionEventArgs e = new CommandExceptionEventArgs(commandGuid, ex);
                if (CommandRaisedException != null)
                    CommandRaisedException(this, e);
                if (!e.MessageSuppressed)
                    Engine.MessageService.Error(ex.Message);
            }
        }
    }

    /// <summary>The main window: a menu of the host's and the plug-ins' commands.</summary>
    internal class MainFrame : Form, IFrame, IViewFactoryManager
    {
        internal static MainFrame Instance;

        public event EventHandler MainFormClosing;

        internal MainFrame()
        {
            Text = "PLC development environment (stand-in)";
            Width = 640;
            Height = 400;
            MenuStrip menu = new MenuStrip();
            ToolStripMenuItem file = new ToolStripMenuItem("File");
            file.DropDownItems.Add(MenuItem("Save", HostCommandManager.SAVE, () => Engine.Projects.PrimaryProject != null));
            file.DropDownItems.Add(MenuItem("Close", HostCommandManager.CLOSE, () => Engine.Projects.PrimaryProject != null));
            file.DropDownItems.Add(MenuItem("Exit", HostCommandManager.EXIT, () => true));
            menu.Items.Add(file);
            HostCommandManager commands = (HostCommandManager)Engine.CommandManager;
            foreach (Guid commandGuid in ComponentManager.Singleton.PlugInCache.GetTypesFast(typeof(IStandardCommand).FullName, null))
            {
                IStandardCommand command = (IStandardCommand)commands.GetCommand(commandGuid);
                if (!command.IsVisible(false))
                    continue;
                string categoryText = ((ICommandCategory)ComponentManager.Singleton.CreateInstance(command.Category)).Text;
                ToolStripMenuItem category = menu.Items.OfType<ToolStripMenuItem>().FirstOrDefault(i => i.Text == categoryText);
                if (category == null)
                {
                    category = new ToolStripMenuItem(categoryText);
                    menu.Items.Add(category);
                }
                ToolStripMenuItem item = MenuItem(command.Name, commandGuid, () => command.Enabled, () => command.CreateBatchArguments());
                item.ToolTipText = command.ToolTipText;
                if (command.SmallIcon != null)
                    item.Image = command.SmallIcon.ToBitmap();
                category.DropDownItems.Add(item);
                command.AddedToUI();
            }
            foreach (ToolStripMenuItem top in menu.Items)
                top.DropDownOpening += OnMenuOpening;
            MainMenuStrip = menu;
            Controls.Add(menu);
            Shown += (sender, e) => Engine.RaiseUIReady();
        }

        /// <summary>A command's menu item; it is enabled as the command says whenever its menu opens.</summary>
        private static ToolStripMenuItem MenuItem(string stText, Guid commandGuid, Func<bool> enabled, Func<string[]> arguments = null)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(stText);
            item.Click += (sender, e) => Engine.CommandManager.ExecuteCommand(commandGuid, arguments == null ? new string[0] : arguments());
            item.Tag = enabled;
            item.Enabled = enabled();
            return item;
        }

        private static void OnMenuOpening(object sender, EventArgs e)
        {
            foreach (ToolStripItem item in ((ToolStripMenuItem)sender).DropDownItems)
                item.Enabled = ((Func<bool>)item.Tag)();
        }

        /// <summary>
        /// The frame's closing: plug-ins may cancel it; a dirty project is saved only where an OEM
        /// provider asks for the check and the user agrees; the project is closed, then the host exits.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (e.Cancel)
                return;
            if (MainFormClosing != null)
                MainFormClosing(this, EventArgs.Empty);
            IProject project = Engine.Projects.PrimaryProject;
            if (project != null && project.Dirty && true.Equals(GetOemValue("Frame", "CheckUnsavedChangesOnClose")))
            {
                PromptResult result = Engine.MessageService.Prompt("Save the changes to " + Path.GetFileName(project.Path) + "?", PromptChoice.YesNoCancel, PromptResult.Yes);
                if (result == PromptResult.Cancel)
                {
                    e.Cancel = true;
                    return;
                }
                if (result == PromptResult.Yes)
                    project.Save();
            }
            if (project != null && !project.Close())
            {
                e.Cancel = true;
                return;
            }
            Engine.RaiseExiting();
        }

        internal static object GetOemValue(string stSection, string stKey)
        {
            foreach (Guid providerGuid in ComponentManager.Singleton.PlugInCache.GetTypesFast(typeof(IOEMCustomizationProvider).FullName, null))
            {
                IOEMCustomizationProvider provider = (IOEMCustomizationProvider)ComponentManager.Singleton.CreateInstance(providerGuid);
                if (provider.HasValue(stSection, stKey))
                    return provider.GetValue(stSection, stKey);
            }
            return null;
        }

        // The stand-in has no editors.
        public IEditorView EditorViewInFront { get { return null; } }
        public IEditorView[] GetEditorViews(IMetaObjectStub mos) { return new IEditorView[0]; }
        public IEditorView OpenEditorView(IMetaObjectStub mos, Guid factoryGuid, object parameter) { return null; }
        public IViewFactoryManager ViewFactoryManager { get { return this; } }
        public Guid GetDefaultEditorViewFactory(Type objectType, Type[] embeddedObjectTypes) { return Guid.Empty; }
        public IEditorViewFactory GetEditorViewFactory(Guid factoryGuid) { return null; }
    }

    /// <summary>Option values kept in a plain file per root in the user's folder: one "key|name|type|value" a line.</summary>
    internal class OptionKey : IOptionKey
    {
        private readonly OptionRoot _root;
        private readonly string _stPath;

        internal OptionKey(OptionRoot root, string stPath) { _root = root; _stPath = stPath; }

        private string FileName
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "HostStub." + _root + ".options"); }
        }

        private List<string[]> ReadAll()
        {
            if (!File.Exists(FileName))
                return new List<string[]>();
            return File.ReadAllLines(FileName).Select(l => l.Split(new[] { '|' }, 4)).Where(f => f.Length == 4).ToList();
        }

        private string[] Find(string stName)
        {
            return ReadAll().FirstOrDefault(f => f[0] == _stPath && f[1] == stName);
        }

        public IOptionKey CreateSubKey(string stName) { return new OptionKey(_root, _stPath + "\\" + stName); }

        public bool HasValue(string stName, Type type)
        {
            string[] value = Find(stName);
            return value != null && value[2] == type.FullName;
        }

        public object this[string stName]
        {
            get
            {
                string[] value = Find(stName);
                return value == null ? null : Convert.ChangeType(value[3], Type.GetType(value[2]));
            }
            set
            {
                List<string[]> all = ReadAll();
                all.RemoveAll(f => f[0] == _stPath && f[1] == stName);
                all.Add(new[] { _stPath, stName, value.GetType().FullName, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) });
                File.WriteAllLines(FileName, all.Select(f => string.Join("|", f)));
            }
        }
    }

    [TypeGuid("{6B0E6A52-3E4B-4C3A-9E0B-1C2D3E4F5A61}")]
    [SystemInterface("_3S.CoDeSys.VersionCompatibilityManager.IVersionCompatibilityManager")]
    public class HostVersionCompatibilityManager : IVersionCompatibilityManager3
    {
        public VersionSelectionMode VersionSelectionMode { get; private set; }
        public void SetVersionSelectionMode(VersionSelectionMode mode) { VersionSelectionMode = mode; }

        /// <summary>The stand-in's projects reference no versioned libraries or devices to update.</summary>
        public void CheckVersioning(int nProjectHandle)
        {
            if (Engine.Projects.GetProjectByHandle(nProjectHandle) == null)
                throw new ArgumentException("No project with the handle " + nProjectHandle);
        }
    }

    [TypeGuid("{6B0E6A52-3E4B-4C3A-9E0B-1C2D3E4F5A62}")]
    [SystemInterface("_3S.CoDeSys.OnlineUI.IOnlineUIServices")]
    public class HostOnlineUIServices : IOnlineUIServices
    {
        public void BeginPreselectOnlineState(OnlineState state) { }
        public void EndPreselectOnlineState() { }
    }
}
