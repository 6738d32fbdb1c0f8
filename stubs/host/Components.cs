// Stand-in for the host environment's component manager: finds the classes marked [TypeGuid] in the
// assemblies beside the program, creates them, and keeps the system instances. Not the real host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace _3S.CoDeSys.Core.Components
{
    public class Profile
    {
        private readonly VersionConstraint _constraint;

        internal Profile(VersionConstraint constraint) { _constraint = constraint; }

        /// <summary>Every plug-in of this profile runs under the same host version constraint.</summary>
        public VersionConstraint GetVersionConstraint(Guid plugInGuid) { return _constraint; }
    }

    public class PlugInCache
    {
        internal readonly Dictionary<Guid, Type> Types = new Dictionary<Guid, Type>();
        internal Version[] InstalledVersions = new Version[0];

        /// <summary>
        /// The plug-in guid is not looked at in this stub, so every guid gets all installed host
        /// versions. The host's cache gives only the versions installed for the plug-in with that
        /// guid.
        /// </summary>
        public IEnumerable<Version> GetPlugInVersionsFast(Guid plugInGuid) { return InstalledVersions; }

        /// <summary>The types that implement the interface of that full name, optionally filtered.</summary>
        public IEnumerable<Guid> GetTypesFast(string stInterface, Predicate<Type> filter)
        {
            return Types.Where(pair => !pair.Value.IsAbstract && pair.Value.GetInterfaces().Any(i => i.FullName == stInterface)
                && (filter == null || filter(pair.Value))).Select(pair => pair.Key).ToList();
        }

        internal void Scan(string stFolder)
        {
            string hostName = typeof(PlugInCache).Assembly.GetName().Name;
            foreach (string file in Directory.GetFiles(stFolder, "*.dll").Concat(Directory.GetFiles(stFolder, "*.exe")))
            {
                Assembly assembly;
                try
                {
                    assembly = Assembly.LoadFrom(file);
                }
                catch (BadImageFormatException)
                {
                    continue;
                }
                if (assembly.GetName().Name != hostName && !assembly.GetReferencedAssemblies().Any(a => a.Name == hostName))
                    continue;
                foreach (Type type in assembly.GetTypes())
                {
                    TypeGuidAttribute attribute = (TypeGuidAttribute)Attribute.GetCustomAttribute(type, typeof(TypeGuidAttribute), false);
                    if (attribute != null)
                        Types[attribute.Guid] = type;
                }
            }
        }
    }

    public class InstanceFactory
    {
        internal readonly Dictionary<string, object> SystemInstances = new Dictionary<string, object>();

        public bool IsSystemInstanceAvailable(string stInterface) { return SystemInstances.ContainsKey(stInterface); }

        public object GetSystemInstance(string stInterface)
        {
            object instance;
            if (!SystemInstances.TryGetValue(stInterface, out instance))
                throw new InvalidOperationException("No system instance for " + stInterface);
            return instance;
        }
    }

    public class ComponentManager
    {
        private static readonly ComponentManager s_singleton = new ComponentManager();

        public static ComponentManager Singleton { get { return s_singleton; } }

        public PlugInCache PlugInCache { get; private set; } = new PlugInCache();
        public InstanceFactory InstanceFactory { get; private set; } = new InstanceFactory();
        public Profile ActiveProfile { get; private set; }
        public event EventHandler AllSystemInstancesCreated;
        internal Version HostVersion { get; private set; }

        public object CreateInstance(Guid typeGuid)
        {
            Type type;
            if (!PlugInCache.Types.TryGetValue(typeGuid, out type))
                throw new ArgumentException("No component with the type guid " + typeGuid);
            return Activator.CreateInstance(type);
        }

        /// <summary>
        /// Loads the components beside the host. One version gives an exact profile constraint;
        /// a comma-separated list installs them all and lets the profile choose the newest.
        /// </summary>
        internal void Start(string stVersions)
        {
            PlugInCache.InstalledVersions = stVersions.Split(',').Select(v => Version.Parse(v.Trim())).ToArray();
            ActiveProfile = new Profile(PlugInCache.InstalledVersions.Length == 1
                ? (VersionConstraint)new ExactVersionConstraint(PlugInCache.InstalledVersions[0])
                : new NewestVersionConstraint());
            HostVersion = ActiveProfile.GetVersionConstraint(Guid.Empty).FindVersionFast(PlugInCache.InstalledVersions);
            PlugInCache.Scan(AppDomain.CurrentDomain.BaseDirectory);
            foreach (Type type in PlugInCache.Types.Values.ToList())
            {
                SystemInterfaceAttribute attribute = (SystemInterfaceAttribute)Attribute.GetCustomAttribute(type, typeof(SystemInterfaceAttribute), false);
                if (attribute != null)
                    InstanceFactory.SystemInstances[attribute.Interface] = Activator.CreateInstance(type);
            }
            if (AllSystemInstancesCreated != null)
                AllSystemInstancesCreated(this, EventArgs.Empty);
        }
    }
}
