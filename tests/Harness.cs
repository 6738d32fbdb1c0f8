/*
 * Scaffolding shared by the test classes: a temporary folder per test that writes the XML project
 * and description fixtures and reads objects back, a runner for the example program in its own
 * process, and one host started inside the test process on a dedicated UI thread. Every call into
 * the host is marshalled onto that thread by Control.Invoke. Commands reach the plug-in either
 * through the host's command manager or as window messages.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using _3S.CoDeSys.Core;
using _3S.CoDeSys.Core.Components;
using _3S.CoDeSys.Core.SystemInstances;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Renvenia.IntegrationPlugIn.Tests
{
    /// <summary>Files written by a test: a temporary folder, the user's folder of a run inside it.</summary>
    internal class Files
    {
        /// <summary>
        /// A new Guid without dashes names each instance's folder, so tests do not share files.
        /// </summary>
        internal readonly string Dir = Path.Combine(Path.GetTempPath(), "renvenia-" + Guid.NewGuid().ToString("N"));

        internal Files() { Directory.CreateDirectory(Dir); }

        internal string this[string stName] { get { return Path.Combine(Dir, stName); } }

        internal string Write(string stName, string stContent)
        {
            // Creates missing parent folders and returns the full path, so calls can sit inside
            // command strings.
            Directory.CreateDirectory(Path.GetDirectoryName(this[stName]));
            File.WriteAllText(this[stName], stContent);
            return this[stName];
        }

        /// <summary>
        /// A project: a device (type 4096, the given id) with parameters 1 and 2, an input module M1
        /// with a manual and an automatic channel, a PLC logic, application App with code, and a child
        /// application Child built with it, then any further objects.
        /// </summary>
        internal string Project(string stName, string stDeviceId = "102D 0001", string stMore = "")
        {
            // Objects name their parents by guid: G(1) the device, G(3) the PLC logic, G(4) App,
            // G(6) Child with parentapp pointing at App; stMore goes just before the closing tag,
            // so extra objects can refer to these guids.
            return Write(stName, $@"<project>
  <object guid=""{G(1)}"" name=""Controller"" type=""device""><identification type=""4096"" id=""{stDeviceId}"" version=""1.0""/>
    <parameters><param id=""1"" description=""Speed""/><param id=""2"" description=""Mode""/></parameters></object>
  <object guid=""{G(2)}"" parent=""{G(1)}"" name=""Inputs"" type=""device""><identification type=""4096"" id=""{stDeviceId}"" version=""1.0"" moduleid=""M1""/>
    <connector role=""child"" alwaysmapping=""true"">
      <param id=""10"" channel=""input"" description=""Level switch"" iec=""%IX7.0"" automatic=""false""><mapping variable=""App.GVL.level"" create=""true""/></param>
      <param id=""11"" channel=""input"" description=""Door"" iec=""%IX7.1"" automatic=""true""/>
    </connector></object>
  <object guid=""{G(3)}"" parent=""{G(1)}"" name=""Plc Logic"" type=""plclogic""/>
  <object guid=""{G(4)}"" parent=""{G(3)}"" name=""App"" type=""application""/>
  <object guid=""{G(5)}"" parent=""{G(4)}"" name=""PLC_PRG"" type=""text"">x := App.GVL.y; z := MyApp.q;
w := Other.App.v;</object>
  <object guid=""{G(6)}"" parent=""{G(3)}"" name=""Child"" type=""application"" parentapp=""{G(4)}"" bootwithparent=""true""/>
  <object guid=""{G(7)}"" parent=""{G(6)}"" name=""Child_PRG"" type=""text"">c := 1;</object>
{stMore}</project>");
        }

        /// <summary>A description of device 4096/stId version 2.0, named "Controller V2", with module M1.</summary>
        internal string Description(string stName, string stId = "102D 0001", string stFixedAppName = "PLC_App", string stModules = null)
        {
            // stModules, when given, replaces the default M1 module; stFixedAppName fills the
            // setting naming the application.
            return Write(stName, $@"<devicedescription>
  <identification type=""4096"" id=""{stId}"" version=""2.0""/>
  <name>Controller V2</name>
  <targetsettings><setting name=""runtime_features\fixed_app_name"">{stFixedAppName}</setting></targetsettings>
  <parameters><param id=""1"" description=""Speed (rpm)""/><param id=""2"" description=""Operating mode""/></parameters>
  {stModules ?? @"<module moduleid=""M1"" name=""Inputs V2""><connector role=""child"">
    <param id=""10"" channel=""input"" description=""Input 0"" iec=""%IX0.0""/><param id=""11"" channel=""input"" description=""Input 1"" iec=""%IX0.1""/>
  </connector></module>"}
</devicedescription>");
        }

        /// <summary>
        /// Pads n to twelve digits: G(5) gives 00000000-0000-0000-0000-000000000005, and G(20) the
        /// visu manager guid in ArchiveTests.
        /// </summary>
        internal static string G(int n) { return "00000000-0000-0000-0000-" + n.ToString("D12"); }

        internal XmlElement Object(string stProject, string stName)
        {
            // Reloads the file on every call, so it shows what the host last saved; yields null
            // when no object has that name.
            XmlDocument document = new XmlDocument();
            document.Load(this[stProject]);
            return (XmlElement)document.SelectSingleNode("/project/object[@name='" + stName + "']");
        }
    }

    /// <summary>Runs the example, as the configuration program's user would, in the user's folder of the files.</summary>
    internal static class Example
    {
        internal static string Run(Files files, string stVersions, params string[] commands)
        {
            // Runs Example.exe under mono from the test binaries' folder, the versions first, then
            // each command as one quoted argument.
            ProcessStartInfo start = new ProcessStartInfo("mono", "Example.exe " + stVersions)
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            foreach (string command in commands)
                start.Arguments += " \"" + command + "\"";
            start.EnvironmentVariables["HOME"] = files.Dir;
            using (Process process = Process.Start(start))
            {
                // Reading the output to its end before waiting keeps the child from stalling on a
                // full pipe; the wait then allows 60 seconds.
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000), "the example did not end: " + output);
                return output;
            }
        }
    }

    /// <summary>
    /// One host inside the test process, versions 3.5.9 and 3.5.16 installed, running on its own UI
    /// thread; everything that touches it goes through Run.
    /// </summary>
    internal static class InProcessHost
    {
        private static Form s_frame;
        private static Form s_plugIn;
        private static readonly object s_lock = new object();

        internal static Form Frame { get { Start(); return s_frame; } }

        /// <summary>
        /// Starts the host once under the lock; later callers return at the null check.
        /// </summary>
        private static void Start()
        {
            lock (s_lock)
            {
                if (s_frame != null)
                    return;
                // HOME is set for the whole test process, to a folder of its own, before the host
                // starts.
                Environment.SetEnvironmentVariable("HOME", new Files().Dir);
                ManualResetEvent ready = new ManualResetEvent(false);
                Thread thread = new Thread(() =>
                {
                    Form frame = Host.Start("3.5.9,3.5.16");
                    // ready is set only when the frame is shown, after s_plugIn and s_frame were
                    // assigned, so callers find both set.
                    frame.Shown += (sender, e) => ready.Set();
                    s_plugIn = (Form)ComponentManager.Singleton.InstanceFactory.GetSystemInstance(typeof(EvbeRex).FullName);
                    s_frame = frame;
                    Application.Run(frame);
                });
                // WinForms needs an STA thread; being a background thread, it does not keep the
                // test process alive.
                thread.SetApartmentState(ApartmentState.STA);
                thread.IsBackground = true;
                thread.Start();
                ready.WaitOne();
            }
        }

        internal static T Run<T>(Func<T> function)
        {
            // Invoke runs the delegate on the UI thread and waits for it; Frame starts the host
            // first if needed.
            return (T)Frame.Invoke(function);
        }

        internal static void Run(Action action)
        {
            Frame.Invoke(action);
        }

        internal static EvbeRex PlugIn { get { Start(); return (EvbeRex)s_plugIn; } }

        /// <summary>Runs a command through the host's command manager; returns the exception it raised.</summary>
        internal static Exception Execute(Guid commandGuid, string[] arguments)
        {
            Exception raised = null;
            // Keeps the exception and suppresses the host's message so no dialog blocks the UI
            // thread; the handler is attached only for this call, and null comes back when nothing
            // was raised.
            EventHandler<CommandExceptionEventArgs> handler = (sender, e) => { raised = e.Exception; e.SuppressMessage(); };
            Run(() =>
            {
                Engine.CommandManager.CommandRaisedException += handler;
                try
                {
                    Engine.CommandManager.ExecuteCommand(commandGuid, arguments);
                }
                finally
                {
                    Engine.CommandManager.CommandRaisedException -= handler;
                }
            });
            return raised;
        }

        /// <summary>Sends a command string to the plug-in's window as WM_COPYDATA; returns its answer.</summary>
        internal static long Send(string stCommand)
        {
            // Run starts the host before the lambda reads s_plugIn and s_frame, so both are set by
            // then.
            return Run(() => Program.Send(s_plugIn, s_frame.Handle, stCommand));
        }
    }
}
