/*
 * Checks MyInstaller against a throwaway registry. The static constructor points Mono's registry
 * and SystemRoot at temporary and build-output folders before any registry access. Each test runs
 * the installer through Installed, then reads the keys that Commit or Uninstall should have
 * written or removed. All tests share that one registry, and none clears it between them.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using CustomInstallAction;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    // One class, so that its tests run one after another on the one registry they share.
    public class MyInstallerTests
    {
        const string Approved = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Shell Extensions\Approved";
        static readonly string Shellex = @"\shellex\{e357fccd-a995-4576-b01f-234630154e96}";
        const string Clsid = "{A936B807-6C43-436b-8447-01C2CCFD845B}";
        /// <summary>
        /// This is the folder holding the installer assembly; Commit looks for
        /// MgaThumbnailProvider.dll here, and SystemRoot is set beneath it.
        /// </summary>
        static readonly string OutDir = Path.GetDirectoryName(typeof(MyInstaller).Assembly.Location);

        static MyInstallerTests()
        {
            // Mono reads MONO_REGISTRY_PATH at the first registry access; regasm inherits it and SystemRoot.
            string registry = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(registry);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
            // Commit builds the regasm path from SystemRoot, so it becomes
            // OutDir\windows\Microsoft.NET\Framework\v4.0.30319\regasm.exe.
            Environment.SetEnvironmentVariable("SystemRoot", Path.Combine(OutDir, "windows"));
        }

        // As the host does: Install, then Commit with the same saved state.
        static Installer Installed(Installer installer)
        {
            var state = new Hashtable();
            installer.Install(state);
            installer.Commit(state);
            return installer;
        }

        [Fact]
        public void CommitRegistersProviderForBothExtensions()
        {
            Installed(new MyInstaller());

            foreach (string extension in new[] { ".mga", ".wmga" })
            {
                // Parsing the value to a Guid keeps the check independent of letter case in the
                // stored string.
                Assert.Equal(typeof(ThumbnailProvider.ThumbnailProvider).GUID, new Guid((string)Registry.ClassesRoot.OpenSubKey(extension + Shellex).GetValue("")));
            }
            Assert.NotNull(Registry.LocalMachine.OpenSubKey(Approved).GetValue(Clsid));
            string codeBase = (string)Registry.ClassesRoot.OpenSubKey(@"CLSID\" + Clsid + @"\InprocServer32").GetValue("CodeBase");
            // The stub stores CodeBase as a file URI; LocalPath turns it back into a plain path to
            // compare.
            Assert.Equal(Path.Combine(OutDir, "MgaThumbnailProvider.dll"), new Uri(codeBase).LocalPath);
        }

        [Fact]
        public void CommitFailsWithoutProviderBesideInstaller()
        {
            string empty = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(empty);
            File.Copy(typeof(MyInstaller).Assembly.Location, Path.Combine(empty, "CustomInstallAction.dll"));
            // LoadFile loads the copy, so its Location is the empty folder and Commit passes
            // regasm a path to a DLL that is not there.
            Type lone = Assembly.LoadFile(Path.Combine(empty, "CustomInstallAction.dll")).GetType(typeof(MyInstaller).FullName);

            Assert.Throws<InstallException>(() => Installed((Installer)Activator.CreateInstance(lone)));
        }

        [Fact]
        public void UninstallRemovesOnlyWhatCommitWrote()
        {
            Installer installer = Installed(new MyInstaller());
            // Another program owns this value on .mga itself; Uninstall must leave it, since it
            // deletes only the shellex subkey.
            Registry.ClassesRoot.CreateSubKey(".mga").SetValue("", "OtherProgram.Document");

            installer.Uninstall(new Hashtable());

            Assert.Equal("OtherProgram.Document", Registry.ClassesRoot.OpenSubKey(".mga").GetValue(""));
            Assert.Null(Registry.ClassesRoot.OpenSubKey(".mga" + Shellex));
            Assert.Null(Registry.ClassesRoot.OpenSubKey(".wmga" + Shellex));
            Assert.Null(Registry.LocalMachine.OpenSubKey(Approved).GetValue(Clsid));
            // The CLSID key is removed by the regasm /unregister step, not by the installer's own
            // registry code.
            Assert.Null(Registry.ClassesRoot.OpenSubKey(@"CLSID\" + Clsid));
        }

        [Fact]
        public void UninstallPassesOverMissingApprovedKey()
        {
            Installer installer = Installed(new MyInstaller());
            // Uninstall then meets a missing Approved key and must still go on to unregister the
            // class.
            Registry.LocalMachine.DeleteSubKeyTree(Approved);

            installer.Uninstall(new Hashtable());

            Assert.Null(Registry.ClassesRoot.OpenSubKey(@"CLSID\" + Clsid));
        }
    }
}
