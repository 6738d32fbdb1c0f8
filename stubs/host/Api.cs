// Stand-in for the host environment's plug-in API: the interfaces, enums and small types that the
// plug-in calls, each in the namespace where the plug-in finds it. Not the real host.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Xml;

namespace _3S.CoDeSys.Core
{
    using _3S.CoDeSys.Core.Objects;
    using _3S.CoDeSys.Core.Views;

    public enum PromptChoice { Ok, OkCancel, YesNo, YesNoCancel, AbortRetryIgnore, RetryCancel, RetryIgnore }
    public enum PromptResult { Ok, Cancel, Yes, No, Abort, Retry, Ignore }
    public enum ProjectAttributes { None, ProvidesLanguageModel }

    public interface IMessageService
    {
        void Error(string stMessage);
        void Information(string stMessage);
        void Warning(string stMessage);
        PromptResult Prompt(string stMessage, object[] items, PromptChoice choice, PromptResult defaultResult, out bool[] selection);
        PromptResult Prompt(string stMessage, PromptChoice choice, PromptResult defaultResult);
    }

    public interface IOEMCustomizationProvider
    {
        bool HasValue(string stSection, string stKey);
        object GetValue(string stSection, string stKey);
    }

    public delegate void EngineStateHandler();
    public delegate void ProjectChangedEventHandler(IProject project);

    public interface IProject
    {
        int Handle { get; }
        string Path { get; }
        bool Dirty { get; }
        event ProjectChangedEventHandler DirtyChanged;
        bool Close();
        bool Save();
        void GetProfile(out Components.Profile profile, out string stActiveProfileName);
        bool HasAttribute(ProjectAttributes attribute);
    }

    public interface IProject4 : IProject
    {
        bool Save(Components.Profile profile, string stProfileName);
    }

    public interface IProject5 : IProject4
    {
        bool ExplicitlySaved { get; set; }
    }

    public interface IProjectManager
    {
        IProject PrimaryProject { get; }
        IProject[] Projects { get; }
        IProject GetProjectByHandle(int nHandle);
    }

    public class SilentOperationCancelledException : OperationCanceledException { }

    public class CommandExecutingEventArgs : EventArgs
    {
        public CommandExecutingEventArgs(Guid commandGuid) { CommandGuid = commandGuid; }
        public Guid CommandGuid { get; private set; }
    }

    public class CommandExceptionEventArgs : EventArgs
    {
        public CommandExceptionEventArgs(Guid commandGuid, Exception exception) { CommandGuid = commandGuid; Exception = exception; }
        public Guid CommandGuid { get; private set; }
        public Exception Exception { get; private set; }
        public bool MessageSuppressed { get; private set; }
        public void SuppressMessage() { MessageSuppressed = true; }
    }

    public interface ICommandManager
    {
        void ExecuteCommand(Guid commandGuid, string[] arguments);
        event EventHandler<CommandExecutingEventArgs> CommandExecuting;
        event EventHandler<CommandExceptionEventArgs> CommandRaisedException;
    }

    public interface ICommandManager2 : ICommandManager { }

    public interface IProgressCallback
    {
        void NextTask(string stTask, int nSteps, string stUnit);
        void TaskProgress(string stItem);
        void Finish();
    }

    public interface IProgressCallback2 : IProgressCallback
    {
        bool Abortable { get; set; }
        bool Aborting { get; }
        void TaskProgressAbsolute(string stItem, int nStep);
    }

    public interface IEditorManager
    {
        void SaveAllEditors(bool bForce);
    }

    public interface IFrame
    {
        event EventHandler MainFormClosing;
        IEditorView EditorViewInFront { get; }
        IEditorView[] GetEditorViews(IMetaObjectStub mos);
        IEditorView OpenEditorView(IMetaObjectStub mos, Guid factoryGuid, object parameter);
        IViewFactoryManager ViewFactoryManager { get; }
    }
}

namespace _3S.CoDeSys.Core.Components
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
    public class TypeGuidAttribute : Attribute
    {
        public TypeGuidAttribute(string stGuid) { Guid = new Guid(stGuid); }
        public Guid Guid { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SystemInterfaceAttribute : Attribute
    {
        public SystemInterfaceAttribute(string stInterface) { Interface = stInterface; }
        public string Interface { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class StorageVersionAttribute : Attribute
    {
        /// <summary>
        /// The version string is dropped in this stub. The host's attribute keeps the storage
        /// version of the class it marks.
        /// </summary>
        public StorageVersionAttribute(string stVersion) { }
    }

    public interface IGenericInterfaceExtensionProvider
    {
        bool IsFunctionAvailable(string stFunction);
        XmlDocument CallFunction(string stFunction, XmlDocument input);
    }

    public abstract class VersionConstraint
    {
        public abstract Version FindVersionFast(IEnumerable<Version> versions);
    }

    public class ExactVersionConstraint : VersionConstraint
    {
        public ExactVersionConstraint(Version version) { Version = version; }
        public Version Version { get; private set; }
        public override Version FindVersionFast(IEnumerable<Version> versions)
        {
            foreach (Version v in versions)
                if (v == Version) return v;
            return null;
        }
    }

    /// <summary>Chooses the newest of the versions offered.</summary>
    public class NewestVersionConstraint : VersionConstraint
    {
        public override Version FindVersionFast(IEnumerable<Version> versions)
        {
            Version newest = null;
            foreach (Version v in versions)
                if (newest == null || v > newest) newest = v;
            return newest;
        }
    }
}

namespace _3S.CoDeSys.Core.Commands
{
    public interface ICommandCategory
    {
        string Text { get; }
    }

    public interface ICommand
    {
        Guid Category { get; }
        string Name { get; }
        string ToolTipText { get; }
        Icon SmallIcon { get; }
        bool Enabled { get; }
        void ExecuteBatch(string[] arguments);
        void AddedToUI();
    }

    public interface IStandardCommand : ICommand
    {
        bool IsVisible(bool bContextMenu);
        string[] CreateBatchArguments();
    }

    public class BatchTooManyArgumentsException : ArgumentException
    {
        public BatchTooManyArgumentsException(string[] command, int nGiven, int nExpected)
            : base(string.Format("'{0}' takes {1} argument(s), {2} given", string.Join(" ", command), nExpected, nGiven)) { }
    }

    public class BatchInteractiveException : InvalidOperationException
    {
        public BatchInteractiveException(string[] command)
            : base(string.Format("'{0}' needs the interactive user interface", string.Join(" ", command))) { }
    }
}

namespace _3S.CoDeSys.Core.Objects
{
    public interface IObject { }

    public interface IMetaObjectStub
    {
        int ProjectHandle { get; }
        Guid ObjectGuid { get; }
        Guid ParentObjectGuid { get; }
        Guid[] SubObjectGuids { get; }
        string Name { get; }
        Type ObjectType { get; }
        Type[] EmbeddedObjectTypes { get; }
    }

    public interface IMetaObject
    {
        int ProjectHandle { get; }
        Guid ObjectGuid { get; }
        Guid ParentObjectGuid { get; }
        Guid[] SubObjectGuids { get; }
        string Name { get; }
        IObject Object { get; }
        bool IsToModify { get; }
    }

    public class ObjectEventArgs : EventArgs
    {
        public ObjectEventArgs(int nProjectHandle, Guid objectGuid) { ProjectHandle = nProjectHandle; ObjectGuid = objectGuid; }
        public int ProjectHandle { get; private set; }
        public Guid ObjectGuid { get; private set; }
    }

    public class ObjectRemovedEventArgs : EventArgs
    {
        public ObjectRemovedEventArgs(IMetaObject metaObject) { MetaObject = metaObject; }
        public IMetaObject MetaObject { get; private set; }
    }

    public class ProjectClosingEventArgs : EventArgs
    {
        public ProjectClosingEventArgs(int nProjectHandle) { ProjectHandle = nProjectHandle; }
        public int ProjectHandle { get; private set; }
        public Exception CancelReason { get; private set; }
        public void Cancel(Exception reason) { CancelReason = reason ?? new OperationCanceledException(); }
    }

    public class ProjectClosedEventArgs : EventArgs
    {
        public ProjectClosedEventArgs(int nProjectHandle) { ProjectHandle = nProjectHandle; }
        public int ProjectHandle { get; private set; }
    }

    public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);
    public delegate void ObjectRemovedEventHandler(object sender, ObjectRemovedEventArgs e);
    public delegate void ProjectClosingEventHandler(object sender, ProjectClosingEventArgs e);
    public delegate void ProjectClosedEventHandler(object sender, ProjectClosedEventArgs e);

    public interface IUndoManager
    {
        void BeginCompoundAction(string stDescription);
        void EndCompoundAction();
    }

    /// <summary>A piece of searchable text; each PositionOffsets entry starts a run at PositionIds' entry.</summary>
    public class SearchableTextBlock
    {
        public SearchableTextBlock(string stText, int[] positionOffsets, long[] positionIds)
        {
            Text = stText; PositionOffsets = positionOffsets; PositionIds = positionIds;
        }
        public string Text { get; private set; }
        public int[] PositionOffsets { get; private set; }
        public long[] PositionIds { get; private set; }
    }

    public interface IFindReplace : IObject
    {
        SearchableTextBlock[] GetSearchableTextBlocks();
        void Replace(long nPosition, int nLength, string stReplacement);
    }

    public interface IFindReplace2 : IFindReplace
    {
        SearchableTextBlock[] GetSearchableTextBlocks(long nSelectionPosition, int nSelectionLength);
    }

    public interface IFindReplace3 : IFindReplace2
    {
        void Replace2(long nPosition, int nLength, string stReplacement);
    }

    /// <summary>A position is a 48-bit position id in the high bits and a 16-bit offset in the low bits.</summary>
    public static class PositionHelper
    {
        public static long CombinePosition(long nPosition, short nOffset) { return (nPosition << 16) | (ushort)nOffset; }
        public static void SplitPosition(long nCombined, out long nPosition, out short nOffset)
        {
            nPosition = nCombined >> 16;
            nOffset = (short)(nCombined & 0xFFFF);
        }
    }
}

namespace _3S.CoDeSys.Core.Views
{
    using _3S.CoDeSys.Core.Objects;

    public interface IEditor
    {
        int ProjectHandle { get; }
        Guid ObjectGuid { get; }
        IMetaObject GetObjectToRead();
    }

    public interface IEditorBasedFindReplace
    {
        bool UndoableReplace(long nPosition, int nLength, string stReplacement);
    }

    public interface IEditorView
    {
        IEditor Editor { get; }
    }

    public interface IEditorViewFactory { }

    public interface IViewFactoryManager
    {
        Guid GetDefaultEditorViewFactory(Type objectType, Type[] embeddedObjectTypes);
        IEditorViewFactory GetEditorViewFactory(Guid factoryGuid);
    }

    public interface IStructuredView { }

    public interface IStructuredView5 : IStructuredView
    {
        /// <summary>The node of an object: its guid and the guids of its children, in view order.</summary>
        Guid[] GetNode(Guid objectGuid);
    }
}

namespace _3S.CoDeSys.Core.Device
{
    public interface IDeviceIdentification
    {
        int Type { get; }
        string Id { get; }
        string Version { get; }
    }

    public interface IModuleIdentification : IDeviceIdentification
    {
        string ModuleId { get; }
    }

    /// <summary>An installed device description.</summary>
    public interface IDeviceDescription
    {
        string Name { get; }
        DeviceObject.IParameterSet DeviceParameterSet { get; }
    }
}

namespace _3S.CoDeSys.Core.TargetSettings
{
    using _3S.CoDeSys.Core.Device;

    public interface ITargetSettings
    {
        string GetStringValue(string stPath, string stDefault);
    }

    public interface ITargetSettingsProvider
    {
        ITargetSettings GetTargetSettingsById(IDeviceIdentification deviceId);
    }
}

namespace _3S.CoDeSys.DeviceObject
{
    using _3S.CoDeSys.Core.Device;
    using _3S.CoDeSys.Core.Objects;

    public enum ConnectorRole { Parent, Child }
    public enum ChannelType { None, Input, Output, OutputReadOnly }

    public interface IStringRef
    {
        string Default { get; }
    }

    public interface IStringTable
    {
        IStringRef CreateStringRef(string stNamespace, string stIdentifier, string stDefault);
    }

    public interface IVariableMapping
    {
        string Variable { get; }
        bool CreateVariable { get; }
    }

    public interface IVariableMappingCollection
    {
        int Count { get; }
        IVariableMapping this[int nIndex] { get; }
        IVariableMapping AddMapping(string stVariable, bool bCreateVariable);
    }

    public interface IIoMapping
    {
        bool AutomaticIecAddress { get; set; }
        string IecAddress { get; set; }
        IVariableMappingCollection VariableMappings { get; }
    }

    public interface IParameter
    {
        long Id { get; }
        string Description { get; }
    }

    public interface IParameter6 : IParameter
    {
        ChannelType ChannelType { get; }
        IIoMapping IoMapping { get; }
        void SetDescription(IStringRef description);
    }

    public interface IParameterSet : IEnumerable<IParameter>
    {
        IParameter GetParameter(long nId);
    }

    public interface IParameterSet2 : IParameterSet
    {
        IStringTable StringTable { get; }
    }

    public interface IParameterSet4 : IParameterSet2
    {
        bool AlwaysMapping { get; set; }
    }

    public interface IConnector
    {
        ConnectorRole ConnectorRole { get; }
        IParameterSet HostParameterSet { get; }
    }

    public interface IDeviceObject : IObject
    {
        IMetaObject MetaObject { get; }
        IDeviceIdentification DeviceIdentification { get; }
        IEnumerable<IConnector> Connectors { get; }
        IParameterSet DeviceParameterSet { get; }
        /// <summary>Updates the device, checked out for modification, to an installed description.</summary>
        bool UpdateDevice(IDeviceIdentification deviceId);
    }

    public interface IUpdateDeviceParametersFactory
    {
        bool GetMatch(IDeviceObject deviceObject, IConnector connector);
        bool AddParameter(IParameterSet paramset, IParameter newparam);
        bool MergeParameter(IParameterSet paramset, IParameter oldparam, IParameter newparam);
        void StartUpdateParameters(IDeviceObject deviceObject, IConnector connector);
        void EndUpdateParameters(IDeviceObject deviceObject, IConnector connector);
    }
}

namespace _3S.CoDeSys.PlcLogicObject
{
    public interface IPlcLogicObject : Core.Objects.IObject { }
}

namespace _3S.CoDeSys.ApplicationObject
{
    public interface IApplicationObject : Core.Objects.IObject { }
}

namespace _3S.CoDeSys.Core.Online
{
    public interface IOnlineApplicationObject : Objects.IObject
    {
        string Name { get; }
        Guid ParentApplicationGuid { get; }
    }

    public interface IOnlineApplicationObject2 : IOnlineApplicationObject
    {
        string ApplicationName { get; }
    }

    public interface IOnlineApplicationObject4 : IOnlineApplicationObject2
    {
        Guid ApplicationGuid { get; }
        bool CreateBootProjectWithParent(bool bDefault);
    }

    public interface IOnlineApplication
    {
        Guid ApplicationGuid { get; }
        void StreamDownloadCommand(BinaryWriter writer);
    }
}

namespace _3S.CoDeSys.Core.LanguageModel
{
    public interface ICompileContext { }

    public interface IPreCompileContext { }
}

namespace _3S.CoDeSys.VisualObject
{
    public interface IVisualManagerObject : Core.Objects.IObject { }

    public interface IVisualManagerObject4 : IVisualManagerObject
    {
        void CreateVisualizationFiles(string stDestinationFolder, bool bOverwrite);
    }
}

namespace _3S.CoDeSys.OnlineUI
{
    public class OnlineState
    {
        public Guid OnlineApplication { get; set; }
        public string InstancePath { get; set; }
    }

    public interface IOnlineUIServices
    {
        void BeginPreselectOnlineState(OnlineState state);
        void EndPreselectOnlineState();
    }
}

namespace _3S.CoDeSys.VersionCompatibilityManager
{
    public enum VersionSelectionMode { Default, Conversion }

    public interface IVersionCompatibilityManager
    {
        VersionSelectionMode VersionSelectionMode { get; }
    }

    public interface IVersionCompatibilityManager3 : IVersionCompatibilityManager
    {
        void SetVersionSelectionMode(VersionSelectionMode mode);
        void CheckVersioning(int nProjectHandle);
    }
}

namespace _3S.CoDeSys.ProjectArchive
{
    public enum PromptOverwriteResult { Overwrite, OverwriteAll, Skip, SkipAll, Cancel }
    public enum PromptErrorResult { Ignore, CancelOperation }

    public interface IProjectArchiveCategory
    {
        bool SelectByDefault { get; }
        IEnumerable<string> GetArchiveItemIds(int nProjectHandle);
        byte[] ReadItem(int nProjectHandle, string stId);
        void ExtractItem(string stId, byte[] data, string stDestinationFolder);
    }

    public interface IProjectArchiveItem
    {
        IProjectArchiveCategory Category { get; }
        string Id { get; }
    }

    public interface IExtractProjectArchiveNotifyHandler
    {
        PromptOverwriteResult PromptOverwrite(string stItemOrFile, string stAdditionalText);
        PromptErrorResult PromptError(string stItemOrFile, string stReason);
    }

    public interface IProjectArchiveService
    {
        bool CreateArchiveFile(int nProjectHandle, bool bIncludeProject, IEnumerable<IProjectArchiveItem> items, IEnumerable<string> additionalFiles, string stDescription, Stream destination);
        void LoadArchiveFile(Stream source, out string stProjectName, out IEnumerable<IProjectArchiveItem> items, out IEnumerable<string> additionalFiles, out string stMainFile);
        bool ExtractArchiveFile(Stream source, string stProjectFile, IEnumerable<IProjectArchiveItem> items, IDictionary<string, string> additionalFiles, IExtractProjectArchiveNotifyHandler handler);
    }
}

namespace _3S.CoDeSys.Core.Options
{
    public enum OptionRoot { User }

    public interface IOptionKey
    {
        IOptionKey CreateSubKey(string stName);
        bool HasValue(string stName, Type type);
        object this[string stName] { get; set; }
    }
}

namespace _3S.CoDeSys.Utilities
{
    /// <summary>Base of serialisable host objects.</summary>
    public abstract class GenericObject2 { }
}
