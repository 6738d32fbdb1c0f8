// Stand-in for the host environment's project archives: a zip holding manifest.xml, the project
// file under project/, each archive item under items/ and the additional files under files/; and
// two archive categories of the host. Not the real host.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using _3S.CoDeSys.Core.Components;
using _3S.CoDeSys.Core.SystemInstances;
using _3S.CoDeSys.ProjectArchive;

namespace _3S.CoDeSys.Core
{
    internal class ArchiveItem : IProjectArchiveItem
    {
        public IProjectArchiveCategory Category { get; internal set; }
        public string Id { get; internal set; }
    }

    [TypeGuid("{F23B52AD-F5EC-4785-BC13-F1FB7F998DB5}")]
    public class ProjectArchiveService : IProjectArchiveService
    {
        private static Guid CategoryGuid(IProjectArchiveCategory category)
        {
            return ((TypeGuidAttribute)Attribute.GetCustomAttribute(category.GetType(), typeof(TypeGuidAttribute))).Guid;
        }

        public bool CreateArchiveFile(int nProjectHandle, bool bIncludeProject, IEnumerable<IProjectArchiveItem> items, IEnumerable<string> additionalFiles, string stDescription, Stream destination)
        {
            IProject project = Engine.Projects.GetProjectByHandle(nProjectHandle);
            XmlDocument manifest = new XmlDocument();
            XmlElement root = (XmlElement)manifest.AppendChild(manifest.CreateElement("archive"));
            root.SetAttribute("project", Path.GetFileName(project.Path));
            root.SetAttribute("description", stDescription);
            using (ZipArchive zip = new ZipArchive(destination, ZipArchiveMode.Create, true))
            {
                if (bIncludeProject)
                    Add(zip, "project/" + Path.GetFileName(project.Path), File.ReadAllBytes(project.Path));
                int nItem = 0;
                foreach (IProjectArchiveItem item in items)
                {
                    XmlElement element = (XmlElement)root.AppendChild(manifest.CreateElement("item"));
                    element.SetAttribute("category", CategoryGuid(item.Category).ToString());
                    element.SetAttribute("id", item.Id);
                    Add(zip, "items/" + nItem++, item.Category.ReadItem(nProjectHandle, item.Id));
                }
                foreach (string file in additionalFiles)
                {
                    ((XmlElement)root.AppendChild(manifest.CreateElement("file"))).SetAttribute("name", Path.GetFileName(file));
                    Add(zip, "files/" + Path.GetFileName(file), File.ReadAllBytes(file));
                }
                using (MemoryStream stream = new MemoryStream())
                {
                    manifest.Save(stream);
                    Add(zip, "manifest.xml", stream.ToArray());
                }
            }
            return true;
        }

        private static void Add(ZipArchive zip, string stName, byte[] content)
        {
            using (Stream stream = zip.CreateEntry(stName).Open())
                stream.Write(content, 0, content.Length);
        }

        private static byte[] Read(ZipArchive zip, string stName)
        {
            ZipArchiveEntry entry = zip.GetEntry(stName);
            if (entry == null)
                throw new InvalidDataException("The archive has no " + stName);
            using (Stream stream = entry.Open())
            using (MemoryStream copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        private static XmlElement Manifest(ZipArchive zip)
        {
            XmlDocument manifest = new XmlDocument();
            manifest.LoadXml(Encoding.UTF8.GetString(Read(zip, "manifest.xml")).TrimStart('\uFEFF'));
            return manifest.DocumentElement;
        }

        public void LoadArchiveFile(Stream source, out string stProjectName, out IEnumerable<IProjectArchiveItem> items, out IEnumerable<string> additionalFiles, out string stMainFile)
        {
            using (ZipArchive zip = new ZipArchive(source, ZipArchiveMode.Read, true))
            {
                XmlElement root = Manifest(zip);
                stProjectName = root.GetAttribute("project");
                stMainFile = stProjectName;
                items = root.SelectNodes("item").Cast<XmlElement>().Select(e => (IProjectArchiveItem)new ArchiveItem
                {
                    Category = (IProjectArchiveCategory)ComponentManager.Singleton.CreateInstance(new Guid(e.GetAttribute("category"))),
                    Id = e.GetAttribute("id"),
                }).ToList();
                additionalFiles = root.SelectNodes("file").Cast<XmlElement>().Select(e => e.GetAttribute("name")).ToList();
            }
        }

        /// <summary>
        /// Writes the project file, hands each chosen item to its category and writes each chosen
        /// additional file into the folder given for it. An existing file is overwritten only as the
        /// handler answers; an error is given to the handler, which may cancel the whole extraction.
        /// </summary>
        public bool ExtractArchiveFile(Stream source, string stProjectFile, IEnumerable<IProjectArchiveItem> items, IDictionary<string, string> additionalFiles, IExtractProjectArchiveNotifyHandler handler)
        {
            PromptOverwriteResult? all = null;
            using (ZipArchive zip = new ZipArchive(source, ZipArchiveMode.Read, true))
            {
                XmlElement root = Manifest(zip);
                List<KeyValuePair<string, Action>> steps = new List<KeyValuePair<string, Action>>();
                string stProjectEntry = "project/" + root.GetAttribute("project");
                steps.Add(new KeyValuePair<string, Action>(stProjectFile, () => File.WriteAllBytes(stProjectFile, Read(zip, stProjectEntry))));
                List<XmlElement> archived = root.SelectNodes("item").Cast<XmlElement>().ToList();
                foreach (IProjectArchiveItem item in items)
                {
                    int nIndex = archived.FindIndex(e => e.GetAttribute("id") == item.Id && new Guid(e.GetAttribute("category")) == CategoryGuid(item.Category));
                    if (nIndex >= 0)
                        steps.Add(new KeyValuePair<string, Action>(null, () => item.Category.ExtractItem(item.Id, Read(zip, "items/" + nIndex), Path.GetDirectoryName(stProjectFile))));
                }
                foreach (KeyValuePair<string, string> file in additionalFiles)
                {
                    string stTarget = Path.Combine(file.Value, file.Key);
                    steps.Add(new KeyValuePair<string, Action>(stTarget, () => File.WriteAllBytes(stTarget, Read(zip, "files/" + file.Key))));
                }
                foreach (KeyValuePair<string, Action> step in steps)
                {
                    if (step.Key != null && File.Exists(step.Key))
                    {
                        PromptOverwriteResult answer = all ?? handler.PromptOverwrite(step.Key, string.Empty);
                        if (answer == PromptOverwriteResult.OverwriteAll || answer == PromptOverwriteResult.SkipAll)
                            all = answer;
                        if (answer == PromptOverwriteResult.Cancel)
                            return false;
                        if (answer == PromptOverwriteResult.Skip || answer == PromptOverwriteResult.SkipAll)
                            continue;
                    }
                    try
                    {
                        step.Value();
                    }
                    catch (Exception ex)
                    {
                        if (handler.PromptError(step.Key, ex.Message) == PromptErrorResult.CancelOperation)
                            return false;
                    }
                }
            }
            return true;
        }
    }

    /// <summary>The descriptions, installed in the repository, of the project's devices; chosen by default.</summary>
    [TypeGuid("{A1F0C7E2-5B6D-4E8F-9A0B-1C2D3E4F5061}")]
    public class DeviceDescriptionArchiveCategory : IProjectArchiveCategory
    {
        public bool SelectByDefault { get { return true; } }

        public IEnumerable<string> GetArchiveItemIds(int nProjectHandle)
        {
            return ((ProjectManager)Engine.Projects).Get(nProjectHandle).Objects
                .Select(o => o.Object as DeviceObjectImpl)
                .Where(d => d != null && DeviceRepository.Find(d.Identification) != null)
                .Select(d => DeviceIdentification.Key(d.Identification)).Distinct().ToList();
        }

        public byte[] ReadItem(int nProjectHandle, string stId)
        {
            string[] key = stId.Split('/');
            return DeviceRepository.Find(new DeviceIdentification { Type = int.Parse(key[0]), Id = key[1], Version = key[2] }).Content;
        }

        public void ExtractItem(string stId, byte[] data, string stDestinationFolder) { DeviceRepository.Import(data); }
    }

    /// <summary>The generated code of each compiled application of the project; not chosen by default.</summary>
    [TypeGuid("{A1F0C7E2-5B6D-4E8F-9A0B-1C2D3E4F5062}")]
    public class DownloadInformationArchiveCategory : IProjectArchiveCategory
    {
        public bool SelectByDefault { get { return false; } }

        public IEnumerable<string> GetArchiveItemIds(int nProjectHandle)
        {
            return ((ProjectManager)Engine.Projects).Get(nProjectHandle).Objects
                .Where(o => o.Object is ApplicationObjectImpl && LanguageModelMgr.GetCompileContext(o.Guid) != null)
                .Select(o => o.Guid.ToString()).ToList();
        }

        public byte[] ReadItem(int nProjectHandle, string stId)
        {
            return Encoding.UTF8.GetBytes(((CompileContext)LanguageModelMgr.GetCompileContext(new Guid(stId))).Code);
        }

        public void ExtractItem(string stId, byte[] data, string stDestinationFolder)
        {
            File.WriteAllBytes(Path.Combine(stDestinationFolder, stId + ".dlinfo"), data);
        }
    }
}
