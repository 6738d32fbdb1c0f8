// Stand-in for the host environment's devices: device objects, their connectors and parameters,
// the device repository and target settings. A device description is a plain XML file:
// <devicedescription><identification type="" id="" version=""/><name/><targetsettings><setting name="">value</setting>
// </targetsettings><parameters><param id="" description=""/></parameters><module moduleid="" name="">
// <connector role="child" alwaysmapping=""><param id="" channel="input|output|outputreadonly" description=""
// iec="" automatic=""><mapping variable="" create=""/></param></connector></module></devicedescription>
// In a project, a device object holds <identification .../>, <parameters> and <connector> elements. Not the real host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using _3S.CoDeSys.Core.Components;
using _3S.CoDeSys.Core.Device;
using _3S.CoDeSys.Core.SystemInstances;
using _3S.CoDeSys.Core.TargetSettings;
using _3S.CoDeSys.DeviceObject;

namespace _3S.CoDeSys.Core
{
    internal class DeviceIdentification : IModuleIdentification
    {
        public int Type { get; internal set; }
        public string Id { get; internal set; }
        public string Version { get; internal set; }
        public string ModuleId { get; internal set; }

        internal static DeviceIdentification Read(XmlElement element)
        {
            return new DeviceIdentification
            {
                Type = int.Parse(element.GetAttribute("type")),
                Id = element.GetAttribute("id"),
                Version = element.GetAttribute("version"),
                ModuleId = element.HasAttribute("moduleid") ? element.GetAttribute("moduleid") : null,
            };
        }

        internal void Write(XmlElement element)
        {
            XmlElement id = (XmlElement)element.AppendChild(element.OwnerDocument.CreateElement("identification"));
            id.SetAttribute("type", Type.ToString());
            id.SetAttribute("id", Id);
            id.SetAttribute("version", Version);
            if (ModuleId != null)
                id.SetAttribute("moduleid", ModuleId);
        }

        internal static string Key(IDeviceIdentification id) { return id.Type + "/" + id.Id + "/" + id.Version; }
    }

    internal class StringRef : IStringRef
    {
        public string Default { get; internal set; }
    }

    internal class StringTable : IStringTable
    {
        public IStringRef CreateStringRef(string stNamespace, string stIdentifier, string stDefault)
        {
            // The namespace and identifier are ignored, so the reference carries only the default
            // text. The real host's string table resolves a localized text from them.
            return new StringRef { Default = stDefault };
        }
    }

    internal class VariableMapping : IVariableMapping
    {
        public string Variable { get; internal set; }
        public bool CreateVariable { get; internal set; }
    }

    internal class IoMapping : IIoMapping, IVariableMappingCollection
    {
        private readonly List<VariableMapping> _mappings = new List<VariableMapping>();

        public bool AutomaticIecAddress { get; set; }
        public string IecAddress { get; set; }
        public IVariableMappingCollection VariableMappings { get { return this; } }
        public int Count { get { return _mappings.Count; } }
        public IVariableMapping this[int nIndex] { get { return _mappings[nIndex]; } }

        public IVariableMapping AddMapping(string stVariable, bool bCreateVariable)
        {
            VariableMapping mapping = new VariableMapping { Variable = stVariable, CreateVariable = bCreateVariable };
            _mappings.Add(mapping);
            return mapping;
        }
    }

    internal class Parameter : IParameter6
    {
        public long Id { get; internal set; }
        public string Description { get; internal set; }
        public ChannelType ChannelType { get; internal set; }
        public IIoMapping IoMapping { get; } = new IoMapping();

        /// <summary>
        /// Only the default text of the reference is kept as the description, because this stub's
        /// string references hold nothing else.
        /// </summary>
        public void SetDescription(IStringRef description) { Description = description.Default; }

        internal static Parameter Read(XmlElement element)
        {
            Parameter parameter = new Parameter
            {
                Id = long.Parse(element.GetAttribute("id")),
                Description = element.GetAttribute("description"),
                ChannelType = element.HasAttribute("channel") ? (ChannelType)Enum.Parse(typeof(ChannelType), element.GetAttribute("channel"), true) : ChannelType.None,
            };
            parameter.IoMapping.IecAddress = element.GetAttribute("iec");
            parameter.IoMapping.AutomaticIecAddress = element.GetAttribute("automatic") != "false";
            foreach (XmlElement mapping in element.SelectNodes("mapping"))
                parameter.IoMapping.VariableMappings.AddMapping(mapping.GetAttribute("variable"), mapping.GetAttribute("create") == "true");
            return parameter;
        }

        internal void Write(XmlElement parent)
        {
            XmlElement element = (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement("param"));
            element.SetAttribute("id", Id.ToString());
            element.SetAttribute("description", Description);
            if (ChannelType != ChannelType.None)
                element.SetAttribute("channel", ChannelType.ToString().ToLowerInvariant());
            element.SetAttribute("iec", IoMapping.IecAddress);
            element.SetAttribute("automatic", IoMapping.AutomaticIecAddress ? "true" : "false");
            for (int i = 0; i < IoMapping.VariableMappings.Count; i++)
            {
                XmlElement mapping = (XmlElement)element.AppendChild(parent.OwnerDocument.CreateElement("mapping"));
                mapping.SetAttribute("variable", IoMapping.VariableMappings[i].Variable);
                mapping.SetAttribute("create", IoMapping.VariableMappings[i].CreateVariable ? "true" : "false");
            }
        }
    }

    internal class ParameterSet : IParameterSet4
    {
        internal readonly List<Parameter> Parameters = new List<Parameter>();

        public bool AlwaysMapping { get; set; }
        public IStringTable StringTable { get; } = new StringTable();
        public IParameter GetParameter(long nId) { return Parameters.FirstOrDefault(p => p.Id == nId); }
        public IEnumerator<IParameter> GetEnumerator() { return Parameters.Cast<IParameter>().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        internal static ParameterSet Read(XmlElement element)
        {
            ParameterSet set = new ParameterSet { AlwaysMapping = element != null && element.GetAttribute("alwaysmapping") == "true" };
            if (element != null)
                set.Parameters.AddRange(element.SelectNodes("param").Cast<XmlElement>().Select(Parameter.Read));
            return set;
        }

        internal void Write(XmlElement element)
        {
            if (AlwaysMapping)
                element.SetAttribute("alwaysmapping", "true");
            Parameters.ForEach(p => p.Write(element));
        }
    }

    internal class Connector : IConnector
    {
        public ConnectorRole ConnectorRole { get; internal set; }
        public IParameterSet HostParameterSet { get; internal set; }
    }

    internal class DeviceObjectImpl : ObjectBase, IDeviceObject
    {
        internal DeviceIdentification Identification;
        internal ParameterSet Parameters = new ParameterSet();
        internal readonly List<Connector> ConnectorList = new List<Connector>();

        public IDeviceIdentification DeviceIdentification { get { return Identification; } }
        public IEnumerable<IConnector> Connectors { get { return ConnectorList; } }
        public IParameterSet DeviceParameterSet { get { return Parameters; } }

        internal override void Read(XmlElement element)
        {
            XmlElement id = (XmlElement)element.SelectSingleNode("identification");
            Identification = id == null ? null : Core.DeviceIdentification.Read(id);
            ReadBody(element);
        }

        internal void ReadBody(XmlElement element)
        {
            Parameters = ParameterSet.Read((XmlElement)element.SelectSingleNode("parameters"));
            foreach (XmlElement connector in element.SelectNodes("connector"))
                ConnectorList.Add(new Connector
                {
                    ConnectorRole = connector.GetAttribute("role") == "child" ? ConnectorRole.Child : ConnectorRole.Parent,
                    HostParameterSet = ParameterSet.Read(connector),
                });
        }

        internal override void Write(XmlElement element)
        {
            if (Identification != null)
                Identification.Write(element);
            Parameters.Write((XmlElement)element.AppendChild(element.OwnerDocument.CreateElement("parameters")));
            foreach (Connector connector in ConnectorList)
            {
                XmlElement c = (XmlElement)element.AppendChild(element.OwnerDocument.CreateElement("connector"));
                c.SetAttribute("role", connector.ConnectorRole == ConnectorRole.Child ? "child" : "parent");
                ((ParameterSet)connector.HostParameterSet).Write(c);
            }
        }

        /// <summary>
        /// Updates this device, checked out for modification, to an installed description: the
        /// matching update-parameters factories decide per parameter (a merge they all accept keeps
        /// the old parameter, else the description's is taken), then the device's modules are
        /// replaced by the description's.
        /// </summary>
        public bool UpdateDevice(IDeviceIdentification deviceId)
        {
            DeviceDescription description = DeviceRepository.Find(deviceId);
            if (description == null || MetaObject == null || !MetaObject.IsToModify)
                return false;

            List<IUpdateDeviceParametersFactory> factories = ComponentManager.Singleton.PlugInCache
                .GetTypesFast(typeof(IUpdateDeviceParametersFactory).FullName, null)
                .Select(g => (IUpdateDeviceParametersFactory)ComponentManager.Singleton.CreateInstance(g))
                .Where(f => f.GetMatch(this, null)).ToList();
            factories.ForEach(f => f.StartUpdateParameters(this, null));
            ParameterSet merged = new ParameterSet();
            foreach (Parameter newParameter in description.Parameters.Parameters)
            {
                Parameter old = (Parameter)Parameters.GetParameter(newParameter.Id);
                if (old != null)
                    merged.Parameters.Add(factories.Count > 0 && factories.All(f => f.MergeParameter(Parameters, old, newParameter)) ? old : newParameter);
                else if (factories.All(f => f.AddParameter(Parameters, newParameter)))
                    merged.Parameters.Add(newParameter);
            }
            factories.ForEach(f => f.EndUpdateParameters(this, null));
            Parameters = merged;
            Identification = description.Identification;

            int nProjectHandle = MetaObject.ProjectHandle;
            foreach (Guid child in MetaObject.SubObjectGuids)
            {
                DeviceObjectImpl module = ObjectMgr.GetObjectToRead(nProjectHandle, child).Object as DeviceObjectImpl;
                if (module != null && module.Identification != null && module.Identification.ModuleId != null)
                    ObjectMgr.RemoveObject(nProjectHandle, child);
            }
            foreach (XmlElement module in description.Modules)
            {
                DeviceObjectImpl added = new DeviceObjectImpl();
                added.ReadBody(module);
                added.Identification = new DeviceIdentification
                {
                    Type = description.Identification.Type,
                    Id = description.Identification.Id,
                    Version = description.Identification.Version,
                    ModuleId = module.GetAttribute("moduleid"),
                };
                ObjectMgr.AddObject(nProjectHandle, MetaObject.ObjectGuid, module.GetAttribute("name"), added);
            }
            return true;
        }
    }

    internal class DeviceDescription : IDeviceDescription, ITargetSettings
    {
        internal DeviceIdentification Identification;
        internal ParameterSet Parameters;
        internal List<XmlElement> Modules;
        internal Dictionary<string, string> Settings;
        internal byte[] Content;

        public string Name { get; internal set; }
        public IParameterSet DeviceParameterSet { get { return Parameters; } }

        public string GetStringValue(string stPath, string stDefault)
        {
            string value;
            return Settings.TryGetValue(stPath, out value) ? value : stDefault;
        }
    }

    internal class TargetSettingsProvider : ITargetSettingsProvider
    {
        public ITargetSettings GetTargetSettingsById(IDeviceIdentification deviceId) { return DeviceRepository.Find(deviceId); }
    }
}

namespace _3S.CoDeSys.Core.SystemInstances
{
    public static class TargetSettingsMgr
    {
        public static ITargetSettingsProvider Settings { get; } = new TargetSettingsProvider();
    }

    /// <summary>The installed device descriptions, by type, id and version.</summary>
    public static class DeviceRepository
    {
        private static readonly Dictionary<string, DeviceDescription> s_devices = new Dictionary<string, DeviceDescription>();

        internal static DeviceDescription Find(IDeviceIdentification deviceId)
        {
            DeviceDescription description;
            return deviceId != null && s_devices.TryGetValue(DeviceIdentification.Key(deviceId), out description) ? description : null;
        }

        /// <summary>Installs a description file; null when the file holds no device description.</summary>
        public static IDeviceIdentification ImportDevice(string stFile)
        {
            return Import(System.IO.File.ReadAllBytes(stFile));
        }

        internal static IDeviceIdentification Import(byte[] content)
        {
            XmlDocument document = new XmlDocument();
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream(content))
                document.Load(stream);
            XmlElement root = document.DocumentElement;
            XmlElement id = (XmlElement)root.SelectSingleNode("identification");
            if (root.Name != "devicedescription" || id == null)
                return null;
            DeviceDescription description = new DeviceDescription
            {
                Identification = DeviceIdentification.Read(id),
                Name = root.SelectSingleNode("name") == null ? string.Empty : root.SelectSingleNode("name").InnerText,
                Parameters = ParameterSet.Read((XmlElement)root.SelectSingleNode("parameters")),
                Modules = root.SelectNodes("module").Cast<XmlElement>().ToList(),
                Settings = root.SelectNodes("targetsettings/setting").Cast<XmlElement>().ToDictionary(s => s.GetAttribute("name"), s => s.InnerText),
                Content = content,
            };
            s_devices[DeviceIdentification.Key(description.Identification)] = description;
            return description.Identification;
        }

        public static IDeviceDescription GetDevice(IDeviceIdentification deviceId) { return Find(deviceId); }

        public static bool RemoveDevice(IDeviceIdentification deviceId) { return deviceId != null && s_devices.Remove(DeviceIdentification.Key(deviceId)); }
    }
}
