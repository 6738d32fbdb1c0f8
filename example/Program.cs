using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using _3S.CoDeSys.Core;
using _3S.CoDeSys.Core.Components;

/// <summary>
/// Does the host's part: starts the stand-in host with the host version (or comma-separated
/// installed versions) of its first argument, sends each further argument to the plug-in's window
/// as WM_COPYDATA, prints the answer, then closes the frame as a user exiting would.
/// </summary>
public static class Program
{
    private const int WM_COPYDATA = 0x4A;

    [StructLayout(LayoutKind.Sequential)]
    private struct CopyDataStruct
    {
        public IntPtr dwData;
        public Int32 cbData;
        public IntPtr data;
    }

    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: Example.exe HOSTVERSION[,VERSION...] [COMMAND...]");
            return 2;
        }
        Form frame = Host.Start(args[0]);
        Form plugIn = (Form)ComponentManager.Singleton.InstanceFactory.GetSystemInstance("Renvenia.IntegrationPlugIn.EvbeRex");
        frame.Shown += (sender, e) =>
        {
            for (int i = 1; i < args.Length; i++)
                Console.WriteLine("{0} -> {1}", args[i], Send(plugIn, frame.Handle, args[i]));
            frame.Close();
        };
        Application.Run(frame);
        return 0;
    }

    /// <summary>Delivers the command string as the OS delivers WM_COPYDATA: UTF-16 text in unmanaged memory.</summary>
    public static long Send(Form target, IntPtr sender, string stCommand)
    {
        byte[] text = Encoding.Unicode.GetBytes(stCommand);
        IntPtr data = Marshal.AllocHGlobal(Math.Max(text.Length, 1));
        IntPtr copyData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CopyDataStruct)));
        try
        {
            Marshal.Copy(text, 0, data, text.Length);
            Marshal.StructureToPtr(new CopyDataStruct { cbData = text.Length, data = data }, copyData, false);
            Message message = Message.Create(target.Handle, WM_COPYDATA, sender, copyData);
            target.WindowTarget.OnMessage(ref message);
            return message.Result.ToInt64();
        }
        finally
        {
            Marshal.FreeHGlobal(copyData);
            Marshal.FreeHGlobal(data);
        }
    }
}
