/*
 * Registers a thumbnail handler for the .mga and .wmga extensions when the install commits, and
 * removes it on uninstall. Commit writes the per-extension shellex keys and adds the handler's
 * class ID to the machine-wide Approved list. It then runs regasm /codebase on
 * MgaThumbnailProvider.dll, found beside this assembly, first with the 32-bit Framework copy and
 * then with the 64-bit copy if one exists. Uninstall deletes the same keys and runs regasm
 * /unregister the same way.
 */
using System.ComponentModel;
using System.Configuration.Install;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Reflection;
using System.IO;
namespace CustomInstallAction
{
    /// <summary>
    /// RunInstaller(true) lets installer tools such as InstallUtil find and run this class.
    /// </summary>
    [RunInstaller(true)]
    public class MyInstaller : Installer
    {
        /// <summary>
        /// Holds designer-created components; Dispose releases them only when disposing is true.
        /// </summary>
        private System.ComponentModel.IContainer components;


        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        public MyInstaller() : base()
        {
            //This call is required by the Windows.Forms Component Designer.
            InitializeComponent();
        }

        /// <summary>
        /// The base Commit runs first, so registration happens only after the rest of the install
        /// has committed.
        /// </summary>
        public override void Commit(System.Collections.IDictionary savedState)
        {
            base.Commit(savedState);

            //register thumbnail provider for .mga and .wmga
            RegistryKey rk = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(".mga\\shellex\\{e357fccd-a995-4576-b01f-234630154e96}");
            // Both extensions get the same class ID as the default value, so both file types use
            // one handler.
            rk.SetValue("", "{A936B807-6C43-436b-8447-01C2CCFD845B}", RegistryValueKind.String);
            rk.Close();
            rk = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(".wmga\\shellex\\{e357fccd-a995-4576-b01f-234630154e96}");
            rk.SetValue("", "{A936B807-6C43-436b-8447-01C2CCFD845B}", RegistryValueKind.String);
            rk.Close();

            // Writing under LocalMachine needs administrative rights; otherwise CreateSubKey
            // throws and Commit fails.
            rk = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Shell Extensions\Approved");
            rk.SetValue("{A936B807-6C43-436b-8447-01C2CCFD845B}", "Mga Manga Thumbnail Provider", RegistryValueKind.String);
            rk.Close();

            Process p = new Process();
            p.StartInfo.FileName = Environment.GetEnvironmentVariable("SystemRoot") + @"\Microsoft.NET\Framework\v4.0.30319\regasm.exe";
            // The DLL path comes from this assembly's folder, so the DLL must be installed next to
            // it; the added quotes keep paths with spaces as one argument.
            p.StartInfo.Arguments = @"/codebase """ + Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "MgaThumbnailProvider.dll") + @"""";
            p.StartInfo.UseShellExecute = false;
            p.Start();
            // Waiting keeps the steps in order; a failed registration fails the install.
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InstallException("regasm exited with code " + p.ExitCode);

            string Regasm64 = Environment.GetEnvironmentVariable("SystemRoot") + @"\Microsoft.NET\Framework64\v4.0.30319\regasm.exe";

            // The Framework64 regasm exists only on 64-bit Windows, so 32-bit systems skip this
            // second registration.
            if (File.Exists(Regasm64))
            {
                p = new Process();
                p.StartInfo.FileName = Regasm64;
                p.StartInfo.Arguments = @"/codebase """ + Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "MgaThumbnailProvider.dll") + @"""";
                p.StartInfo.UseShellExecute = false;
                p.Start();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InstallException("regasm exited with code " + p.ExitCode);
            }
        }

        /// <summary>
        /// Unlike Commit, this method does not check regasm exit codes, so an unregistration
        /// failure does not stop the uninstall.
        /// </summary>
        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            base.Uninstall(savedState);
            // Only the shellex entry written in Commit goes; other programs' associations stay.
            Microsoft.Win32.Registry.ClassesRoot.DeleteSubKeyTree(".mga\\shellex\\{e357fccd-a995-4576-b01f-234630154e96}");
            Microsoft.Win32.Registry.ClassesRoot.DeleteSubKeyTree(".wmga\\shellex\\{e357fccd-a995-4576-b01f-234630154e96}");

            // A missing Approved key, like a missing value, is passed over.
            Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Shell Extensions\Approved", true)?.DeleteValue("{A936B807-6C43-436b-8447-01C2CCFD845B}", false);

            Process p = new Process();
            p.StartInfo.FileName = Environment.GetEnvironmentVariable("SystemRoot") + @"\Microsoft.NET\Framework\v4.0.30319\regasm.exe";
            // Uses the same DLL path as Commit, so it undoes that registration.
            p.StartInfo.Arguments = @"/unregister """ + Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "MgaThumbnailProvider.dll") + @"""";
            p.StartInfo.UseShellExecute = false;
            p.Start();
            p.WaitForExit();

            string Regasm64 = Environment.GetEnvironmentVariable("SystemRoot") + @"\Microsoft.NET\Framework64\v4.0.30319\regasm.exe";

            // As in Commit, this runs only when the 64-bit regasm is present.
            if (File.Exists(Regasm64))
            {
                p = new Process();
                p.StartInfo.FileName = Regasm64;
                p.StartInfo.Arguments = @"/unregister """ + Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "MgaThumbnailProvider.dll") + @"""";
                p.StartInfo.UseShellExecute = false;
                p.Start();
                p.WaitForExit();
            }
        }
    }
}
