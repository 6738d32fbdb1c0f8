// Stand-in for the host environment's projects and object manager. A project is a plain XML file:
// <project><object guid="" parent="" name="" type="device|plclogic|application|text|visualmanager|visualization">
// with each type's own data inside. Not the real host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using _3S.CoDeSys.ApplicationObject;
using _3S.CoDeSys.Core.Components;
using _3S.CoDeSys.Core.Objects;
using _3S.CoDeSys.Core.Online;
using _3S.CoDeSys.Core.SystemInstances;
using _3S.CoDeSys.Core.Views;
using _3S.CoDeSys.PlcLogicObject;
using _3S.CoDeSys.VersionCompatibilityManager;
using _3S.CoDeSys.VisualObject;

namespace _3S.CoDeSys.Core
{
    /// <summary>
    /// Loads a project from an XML file with a root "project" element, whose "object" children each
    /// carry a guid, an optional parent, a name and a type; the type selects the ObjectBase
    /// subclass that reads that object's own data, and saving writes the same form back.
    /// ProjectManager gives out integer handles counting up from 1, and the static ObjectMgr finds
    /// projects by handle and objects by guid. Reading or checking out an object returns a
    /// MetaObject around a copy made by writing the object to XML and reading it back, so edits
    /// reach the project only through SetObject, which stores a further copy. Adding, renaming,
    /// removing and storing objects set Dirty, and DirtyChanged is raised only when that value
    /// actually changes.
    /// </summary>
    internal class ProjectManager : IProjectManager
    {
        private readonly List<Project> _projects = new List<Project>();
        private int _nNextHandle = 1;

        public IProject PrimaryProject { get { return _projects.FirstOrDefault(); } }
        public IProject[] Projects { get { return _projects.ToArray(); } }
        public IProject GetProjectByHandle(int nHandle) { return _projects.FirstOrDefault(p => p.Handle == nHandle); }

        internal Project Get(int nHandle)
        {
            Project project = _projects.FirstOrDefault(p => p.Handle == nHandle);
            if (project == null)
                throw new ArgumentException("No project with the handle " + nHandle);
            return project;
        }

        /// <summary>
        /// Opens a project file. A project of another host version is converted to this one: at once
        /// in the conversion mode of the version selection, else when the user agrees.
        /// </summary>
        internal Project Open(string stPath)
        {
            Project project = new Project(_nNextHandle++, System.IO.Path.GetFullPath(stPath));
            _projects.Add(project);
            Version hostVersion = ComponentManager.Singleton.HostVersion;
            if (project.Version != null && project.Version != hostVersion)
            {
                IVersionCompatibilityManager manager = (IVersionCompatibilityManager)ComponentManager.Singleton.InstanceFactory.GetSystemInstance(typeof(IVersionCompatibilityManager).FullName);
                if (manager.VersionSelectionMode == VersionSelectionMode.Conversion || Engine.MessageService.Prompt(
                    string.Format("Convert the project from version {0} to {1}?", project.Version, hostVersion), PromptChoice.YesNo, PromptResult.Yes) == PromptResult.Yes)
                {
                    project.Version = hostVersion;
                    project.Dirty = true;
                }
            }
            return project;
        }

        internal void Remove(Project project) { _projects.Remove(project); }
    }

    internal class Project : IProject5
    {
        private bool _bDirty;

        internal readonly List<ObjectEntry> Objects = new List<ObjectEntry>();
        internal readonly UndoManager UndoManager = new UndoManager();
        internal bool LoadFinished;
        internal Exception CloseRefusal;
        internal Version Version;

        internal Project(int nHandle, string stPath)
        {
            Handle = nHandle;
            Path = stPath;
            XmlDocument document = new XmlDocument();
            document.Load(stPath);
            if (document.DocumentElement.Name != "project")
                throw new FormatException(stPath + " is no project file");
            if (document.DocumentElement.HasAttribute("version"))
                Version = new Version(document.DocumentElement.GetAttribute("version"));
            foreach (XmlElement element in document.DocumentElement.SelectNodes("object"))
            {
                Objects.Add(new ObjectEntry
                {
                    Guid = new Guid(element.GetAttribute("guid")),
                    Parent = element.HasAttribute("parent") && element.GetAttribute("parent") != "" ? new Guid(element.GetAttribute("parent")) : Guid.Empty,
                    Name = element.GetAttribute("name"),
                    Object = ObjectBase.Create(element),
                });
            }
        }

        public int Handle { get; private set; }
        public string Path { get; private set; }
        public bool ExplicitlySaved { get; set; }
        public event ProjectChangedEventHandler DirtyChanged;

        public bool Dirty
        {
            get { return _bDirty; }
            internal set
            {
                if (_bDirty != value)
                {
                    _bDirty = value;
                    if (DirtyChanged != null)
                        DirtyChanged(this);
                }
            }
        }

        internal ObjectEntry Get(Guid objectGuid)
        {
            ObjectEntry entry = Objects.FirstOrDefault(o => o.Guid == objectGuid);
            if (entry == null)
                throw new ArgumentException("No object " + objectGuid + " in " + Path);
            return entry;
        }

        internal XmlDocument ToXml()
        {
            XmlDocument document = new XmlDocument();
            document.AppendChild(document.CreateElement("project"));
            if (Version != null)
                document.DocumentElement.SetAttribute("version", Version.ToString());
            foreach (ObjectEntry entry in Objects)
                document.DocumentElement.AppendChild(entry.ToXml(document));
            return document;
        }

        public bool Save()
        {
            ToXml().Save(Path);
            Dirty = false;
            return true;
        }

        public bool Save(Profile profile, string stProfileName) { return Save(); }

        public void GetProfile(out Profile profile, out string stActiveProfileName)
        {
            profile = ComponentManager.Singleton.ActiveProfile;
            stActiveProfileName = "Default";
        }

        public bool HasAttribute(ProjectAttributes attribute) { return false; }

        /// <summary>Handlers of ProjectClosing may refuse the close; the reason is kept in CloseRefusal.</summary>
        public bool Close()
        {
            ProjectClosingEventArgs closing = new ProjectClosingEventArgs(Handle);
            ObjectMgr.RaiseProjectClosing(closing);
            CloseRefusal = closing.CancelReason;
            if (CloseRefusal != null)
                return false;
            ((ProjectManager)Engine.Projects).Remove(this);
            ObjectMgr.RaiseProjectClosed(new ProjectClosedEventArgs(Handle));
            return true;
        }
    }

    internal class ObjectEntry
    {
        internal Guid Guid;
        internal Guid Parent;
        internal string Name;
        internal ObjectBase Object;

        internal XmlElement ToXml(XmlDocument document)
        {
            XmlElement element = document.CreateElement("object");
            element.SetAttribute("guid", Guid.ToString());
            element.SetAttribute("parent", Parent == Guid.Empty ? "" : Parent.ToString());
            element.SetAttribute("name", Name);
            element.SetAttribute("type", ObjectBase.TypeName(Object));
            Object.Write(element);
            return element;
        }
    }

    internal class UndoManager : IUndoManager
    {
        internal int OpenCompoundActions;
        public void BeginCompoundAction(string stDescription) { OpenCompoundActions++; }
        public void EndCompoundAction() { OpenCompoundActions--; }
    }

    internal class MetaObject : IMetaObject, IMetaObjectStub
    {
        internal MetaObject(Project project, ObjectEntry entry, bool bToModify)
        {
            ProjectHandle = project.Handle;
            ObjectGuid = entry.Guid;
            ParentObjectGuid = entry.Parent;
            SubObjectGuids = project.Objects.Where(o => o.Parent == entry.Guid).Select(o => o.Guid).ToArray();
            Name = entry.Name;
            ObjectBase copy = entry.Object.Clone();
            copy.MetaObject = this;
            Object = copy;
            IsToModify = bToModify;
        }

        public int ProjectHandle { get; private set; }
        public Guid ObjectGuid { get; private set; }
        public Guid ParentObjectGuid { get; private set; }
        public Guid[] SubObjectGuids { get; private set; }
        public string Name { get; private set; }
        public IObject Object { get; private set; }
        public bool IsToModify { get; private set; }
        public Type ObjectType { get { return Object.GetType(); } }
        public Type[] EmbeddedObjectTypes { get { return new Type[0]; } }

        /// <summary>Two meta objects of the same object are equal, as the host hands out new ones on every call.</summary>
        public override bool Equals(object obj)
        {
            MetaObject other = obj as MetaObject;
            return other != null && other.ProjectHandle == ProjectHandle && other.ObjectGuid == ObjectGuid;
        }

        public override int GetHashCode() { return ObjectGuid.GetHashCode() ^ ProjectHandle; }
    }

    internal class StructuredView : IStructuredView5
    {
        private readonly Project _project;

        internal StructuredView(Project project) { _project = project; }

        public Guid[] GetNode(Guid objectGuid)
        {
            _project.Get(objectGuid);
            return new[] { objectGuid }.Concat(_project.Objects.Where(o => o.Parent == objectGuid).Select(o => o.Guid)).ToArray();
        }
    }

    /// <summary>Base of the stand-in's project objects: each reads and writes its own XML data.</summary>
    public abstract class ObjectBase : IObject
    {
        private static readonly Dictionary<string, Type> s_types = new Dictionary<string, Type>
        {
            { "device", typeof(DeviceObjectImpl) },
            { "plclogic", typeof(PlcLogicObjectImpl) },
            { "application", typeof(ApplicationObjectImpl) },
            { "text", typeof(TextObject) },
            { "visualmanager", typeof(VisualManagerObjectImpl) },
            { "visualization", typeof(VisualizationObject) },
        };

        public IMetaObject MetaObject { get; internal set; }

        internal abstract void Read(XmlElement element);
        internal abstract void Write(XmlElement element);

        internal static string TypeName(ObjectBase obj) { return s_types.First(pair => pair.Value == obj.GetType()).Key; }

        internal static ObjectBase Create(XmlElement element)
        {
            Type type;
            if (!s_types.TryGetValue(element.GetAttribute("type"), out type))
                throw new FormatException("Unknown object type '" + element.GetAttribute("type") + "'");
            ObjectBase obj = (ObjectBase)Activator.CreateInstance(type, true);
            obj.Read(element);
            return obj;
        }

        internal ObjectBase Clone()
        {
            XmlDocument document = new XmlDocument();
            XmlElement element = document.CreateElement("object");
            element.SetAttribute("type", TypeName(this));
            Write(element);
            return Create(element);
        }
    }

    internal class PlcLogicObjectImpl : ObjectBase, IPlcLogicObject
    {
        internal override void Read(XmlElement element) { }
        internal override void Write(XmlElement element) { }
    }

    internal class VisualManagerObjectImpl : ObjectBase, IVisualManagerObject4
    {
        internal override void Read(XmlElement element) { }
        internal override void Write(XmlElement element) { }

        /// <summary>Writes each visualisation of the project as "name.visu" holding its text.</summary>
        public void CreateVisualizationFiles(string stDestinationFolder, bool bOverwrite)
        {
            Project project = ((ProjectManager)Engine.Projects).Get(MetaObject.ProjectHandle);
            foreach (ObjectEntry entry in project.Objects.Where(o => o.Object is VisualizationObject))
            {
                string stFile = System.IO.Path.Combine(stDestinationFolder, entry.Name + ".visu");
                if (bOverwrite || !System.IO.File.Exists(stFile))
                    System.IO.File.WriteAllText(stFile, ((VisualizationObject)entry.Object).Code);
            }
        }
    }

    /// <summary>An application; its attributes name a parent application and whether it boots with it.</summary>
    internal class ApplicationObjectImpl : ObjectBase, IApplicationObject, IOnlineApplicationObject4
    {
        private bool _bBootWithParent;

        public Guid ParentApplicationGuid { get; private set; }
        public string Name { get { return MetaObject.Name; } }
        public string ApplicationName { get { return MetaObject.Name; } }
        public Guid ApplicationGuid { get { return MetaObject.ObjectGuid; } }
        public bool CreateBootProjectWithParent(bool bDefault) { return _bBootWithParent; }

        internal override void Read(XmlElement element)
        {
            ParentApplicationGuid = element.GetAttribute("parentapp") == "" ? Guid.Empty : new Guid(element.GetAttribute("parentapp"));
            _bBootWithParent = element.GetAttribute("bootwithparent") == "true";
        }

        internal override void Write(XmlElement element)
        {
            if (ParentApplicationGuid != Guid.Empty)
                element.SetAttribute("parentapp", ParentApplicationGuid.ToString());
            if (_bBootWithParent)
                element.SetAttribute("bootwithparent", "true");
        }
    }

    /// <summary>
    /// A text object: its code, one line a searchable run. The position id of line n is n, so a
    /// position is the line and the offset within it.
    /// </summary>
    internal class TextObject : ObjectBase, IFindReplace
    {
        internal string Code = string.Empty;

        internal override void Read(XmlElement element) { Code = element.InnerText; }
        internal override void Write(XmlElement element) { element.InnerText = Code; }

        public SearchableTextBlock[] GetSearchableTextBlocks()
        {
            string[] lines = Code.Split('\n');
            int[] offsets = new int[lines.Length];
            long[] ids = new long[lines.Length];
            for (int i = 1; i < lines.Length; i++)
            {
                offsets[i] = offsets[i - 1] + lines[i - 1].Length + 1;
                ids[i] = i;
            }
            return new[] { new SearchableTextBlock(Code, offsets, ids) };
        }

        public void Replace(long nPosition, int nLength, string stReplacement)
        {
            long nLine;
            short nOffset;
            PositionHelper.SplitPosition(nPosition, out nLine, out nOffset);
            SearchableTextBlock block = GetSearchableTextBlocks()[0];
            int nStart = block.PositionOffsets[nLine] + nOffset;
            Code = Code.Substring(0, nStart) + stReplacement + Code.Substring(nStart + nLength);
        }
    }

    internal class VisualizationObject : TextObject { }
}

namespace _3S.CoDeSys.Core.SystemInstances
{
    public static class ObjectMgr
    {
        public static event ObjectEventHandler ObjectAdded;
        public static event ObjectRemovedEventHandler ObjectRemoved;
        public static event ProjectClosingEventHandler ProjectClosing;
        public static event ProjectClosedEventHandler ProjectClosed;

        private static Project Get(int nProjectHandle) { return ((ProjectManager)Engine.Projects).Get(nProjectHandle); }

        internal static void RaiseProjectClosing(ProjectClosingEventArgs e) { if (ProjectClosing != null) ProjectClosing(null, e); }
        internal static void RaiseProjectClosed(ProjectClosedEventArgs e) { if (ProjectClosed != null) ProjectClosed(null, e); }

        public static Guid[] GetAllObjects(int nProjectHandle) { return Get(nProjectHandle).Objects.Select(o => o.Guid).ToArray(); }

        public static IMetaObjectStub GetMetaObjectStub(int nProjectHandle, Guid objectGuid)
        {
            return (MetaObject)GetObjectToRead(nProjectHandle, objectGuid);
        }

        public static IMetaObject GetObjectToRead(int nProjectHandle, Guid objectGuid)
        {
            Project project = Get(nProjectHandle);
            return new MetaObject(project, project.Get(objectGuid), false);
        }

        public static IMetaObject GetObjectToModify(int nProjectHandle, Guid objectGuid)
        {
            Project project = Get(nProjectHandle);
            return new MetaObject(project, project.Get(objectGuid), true);
        }

        /// <summary>Stores an object checked out for modification.</summary>
        public static void SetObject(IMetaObject metaObject, bool bRelease, object reserved)
        {
            if (!metaObject.IsToModify)
                throw new InvalidOperationException(metaObject.Name + " is not checked out for modification");
            Project project = Get(metaObject.ProjectHandle);
            project.Get(metaObject.ObjectGuid).Object = ((ObjectBase)metaObject.Object).Clone();
            project.Dirty = true;
        }

        public static void RenameObject(int nProjectHandle, Guid objectGuid, string stNewName)
        {
            Project project = Get(nProjectHandle);
            ObjectEntry entry = project.Get(objectGuid);
            if (project.Objects.Any(o => o != entry && o.Parent == entry.Parent && o.Name == stNewName))
                throw new InvalidOperationException("An object named " + stNewName + " already exists here.");
            entry.Name = stNewName;
            project.Dirty = true;
        }

        internal static Guid AddObject(int nProjectHandle, Guid parentGuid, string stName, ObjectBase obj)
        {
            Project project = Get(nProjectHandle);
            ObjectEntry entry = new ObjectEntry { Guid = Guid.NewGuid(), Parent = parentGuid, Name = stName, Object = obj };
            project.Objects.Add(entry);
            project.Dirty = true;
            if (ObjectAdded != null)
                ObjectAdded(null, new ObjectEventArgs(nProjectHandle, entry.Guid));
            return entry.Guid;
        }

        /// <summary>Removes an object and its sub-objects, raising ObjectRemoved for each, children first.</summary>
        internal static void RemoveObject(int nProjectHandle, Guid objectGuid)
        {
            Project project = Get(nProjectHandle);
            foreach (ObjectEntry child in project.Objects.Where(o => o.Parent == objectGuid).ToList())
                RemoveObject(nProjectHandle, child.Guid);
            ObjectEntry entry = project.Get(objectGuid);
            MetaObject removed = new MetaObject(project, entry, false);
            project.Objects.Remove(entry);
            project.Dirty = true;
            if (ObjectRemoved != null)
                ObjectRemoved(null, new ObjectRemovedEventArgs(removed));
        }

        public static IStructuredView GetStructuredView(int nProjectHandle, Guid viewGuid) { return new StructuredView(Get(nProjectHandle)); }

        public static IUndoManager GetUndoManager(int nProjectHandle) { return Get(nProjectHandle).UndoManager; }

        public static void FinishLoadProject(int nProjectHandle) { Get(nProjectHandle).LoadFinished = true; }

        public static bool IsLoadProjectFinished(int nProjectHandle, out int nRemainingObjects)
        {
            Project project = Get(nProjectHandle);
            nRemainingObjects = project.LoadFinished ? 0 : project.Objects.Count;
            return project.LoadFinished;
        }
    }
}
