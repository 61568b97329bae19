// Stand-in for the .NET Framework's regasm.exe, which can't be had here. It does regasm's
// work for the two forms that MyInstaller calls: "/codebase PATH" writes the COM registration
// of each public class marked ComVisible(true) with a Guid, "/unregister PATH" removes it.
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace RegAsm
{
    /// <summary>
    /// Only classes that themselves carry ComVisible(true) and a Guid attribute are registered
    /// here; the real regasm also registers classes made visible by the assembly default, and gives
    /// them generated GUIDs.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Assembly assembly;
            try
            {
                assembly = Assembly.LoadFrom(args[1]);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("RegAsm : error RA0000 : Unable to load '" + args[1] + "': " + e.Message);
                return 100;
            }

            foreach (Type type in assembly.GetExportedTypes())
            {
                ComVisibleAttribute visible = (ComVisibleAttribute)Attribute.GetCustomAttribute(type, typeof(ComVisibleAttribute));
                if (!type.IsClass || visible == null || !visible.Value || !Attribute.IsDefined(type, typeof(GuidAttribute)))
                {
                    continue;
                }
                string clsid = type.GUID.ToString("B").ToUpperInvariant();
                string progId = Marshal.GenerateProgIdForType(type);
                if (args[0] == "/unregister")
                {
                    Registry.ClassesRoot.DeleteSubKeyTree(@"CLSID\" + clsid, false);
                    Registry.ClassesRoot.DeleteSubKeyTree(progId, false);
                    continue;
                }
                Registry.ClassesRoot.CreateSubKey(@"CLSID\" + clsid).SetValue("", type.FullName);
                RegistryKey server = Registry.ClassesRoot.CreateSubKey(@"CLSID\" + clsid + @"\InprocServer32");
                // The real regasm also writes ThreadingModel and RuntimeVersion values under this
                // key.
                server.SetValue("", "mscoree.dll");
                server.SetValue("Class", type.FullName);
                server.SetValue("Assembly", assembly.FullName);
                server.SetValue("CodeBase", assembly.CodeBase);
                Registry.ClassesRoot.CreateSubKey(@"CLSID\" + clsid + @"\ProgId").SetValue("", progId);
                Registry.ClassesRoot.CreateSubKey(progId).SetValue("", type.FullName);
                Registry.ClassesRoot.CreateSubKey(progId + @"\CLSID").SetValue("", clsid);
            }
            Console.WriteLine("Types " + (args[0] == "/unregister" ? "un" : "") + "registered successfully");
            return 0;
        }
    }
}
