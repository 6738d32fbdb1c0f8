// Stand-in for the host environment's compiler and online layer: an application's "code" is the
// text of the text objects below it (not below a child application), and its download stream is
// that code. Not the real host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using _3S.CoDeSys.Core.LanguageModel;
using _3S.CoDeSys.Core.Online;
using _3S.CoDeSys.Core.SystemInstances;

namespace _3S.CoDeSys.Core
{
    internal class CompileContext : ICompileContext, IPreCompileContext
    {
        internal string Code;
    }

    internal class OnlineApplication : IOnlineApplication
    {
        public Guid ApplicationGuid { get; internal set; }

        public void StreamDownloadCommand(BinaryWriter writer)
        {
            ICompileContext context = LanguageModelMgr.GetCompileContext(ApplicationGuid);
            if (context == null)
                throw new InvalidOperationException("The application has no generated code");
            writer.Write(Encoding.UTF8.GetBytes(((CompileContext)context).Code));
        }
    }
}

namespace _3S.CoDeSys.Core.SystemInstances
{
    public static class LanguageModelMgr
    {
        private static readonly Dictionary<Guid, CompileContext> s_compiled = new Dictionary<Guid, CompileContext>();

        /// <summary>The stand-in's projects reference no libraries, so none are ever pending.</summary>
        public static int PendingLibrariesInLoadQueue { get { return 0; } }

        public static void ProcessQueuedLibraryPreCompileContexts(bool bWait) { }

        /// <summary>The current code of an application, or null when the primary project has no such application.</summary>
        internal static string CurrentCode(Guid applicationGuid)
        {
            Project project = (Project)Engine.Projects.PrimaryProject;
            if (project == null || !project.Objects.Any(o => o.Guid == applicationGuid && o.Object is ApplicationObjectImpl))
                return null;
            StringBuilder code = new StringBuilder();
            AppendCode(project, applicationGuid, code);
            return code.ToString();
        }

        private static void AppendCode(Project project, Guid parent, StringBuilder code)
        {
            foreach (ObjectEntry entry in project.Objects.Where(o => o.Parent == parent && !(o.Object is ApplicationObjectImpl)))
            {
                TextObject text = entry.Object as TextObject;
                if (text != null)
                    code.Append("// ").Append(entry.Name).Append('\n').Append(text.Code).Append('\n');
                AppendCode(project, entry.Guid, code);
            }
        }

        public static bool GenerateCode(Guid applicationGuid, bool bOnline, bool bShowErrors)
        {
            string code = CurrentCode(applicationGuid);
            if (code == null)
                return false;
            s_compiled[applicationGuid] = new CompileContext { Code = code };
            return true;
        }

        public static ICompileContext GetCompileContext(Guid applicationGuid)
        {
            CompileContext context;
            return s_compiled.TryGetValue(applicationGuid, out context) ? context : null;
        }

        public static IPreCompileContext GetPrecompileContext(Guid applicationGuid)
        {
            return CurrentCode(applicationGuid) == null ? null : new CompileContext();
        }

        /// <summary>Up to date while the generated code equals the application's current code.</summary>
        public static bool IsUpToDate(Guid applicationGuid, out bool bDirty)
        {
            CompileContext context;
            bDirty = !s_compiled.TryGetValue(applicationGuid, out context) || context.Code != CurrentCode(applicationGuid);
            return !bDirty;
        }

        /// <summary>The stand-in keeps no device state: only the generated code must exist.</summary>
        public static void UpdateDownloadContext(Guid applicationGuid)
        {
            if (!s_compiled.ContainsKey(applicationGuid))
                throw new InvalidOperationException("The application has no generated code");
        }
    }

    public static class OnlineMgr
    {
        public static IOnlineApplication GetApplication(Guid applicationGuid)
        {
            return LanguageModelMgr.CurrentCode(applicationGuid) == null ? null : new OnlineApplication { ApplicationGuid = applicationGuid };
        }
    }
}
