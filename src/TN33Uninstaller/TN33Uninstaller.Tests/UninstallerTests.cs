/*
 * These tests run the uninstaller executable as a separate mono process against a fake environment
 * built for each test under a unique temp root. The constructor lays out a package folder with two
 * reference inf files and two empty class keys in Mono's file-based registry, and Entry adds
 * device subkeys plus an OEM inf and PNF pair under the fake windir. RunUninstaller points the
 * child process at that registry and windir through environment variables, and the assertions then
 * check which files are left in the inf folder. The last test calls FileComp directly, and Dispose
 * deletes the whole root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using Xunit;

namespace TN33Uninstaller.Tests
{
    // 各テストは一時フォルダに自分のレジストリ(MONO_REGISTRY_PATH)・windir・パッケージフォルダを作り、
    // TN33Uninstaller.exe を mono で起動する(Program.Main をそのまま通す)。
    public class UninstallerTests : IDisposable
    {
        const string Provider = "EVREVEX FORMS CO.,LTD.";
        const string FelicaId = "{3ad8e9dd-2bea-48d1-925a-22bad43974c9}\\pcsconnfcbus";
        const string FelicaDesc = "TN33_NFC based PCSC SmartCard Reader";
        const string NetTvId = "usb\\vid_04cc&pid_2533";
        const string NetTvDesc = "TN33_NFC";
        const string FelicaClass = "{50dd5230-ba8a-11d1-bf5d-0000f805f530}";
        const string NetTvClass = "{36fc9e60-c465-11cf-8056-444553540000}";

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder and no
        /// registry or file state leaks between tests; the "N" format gives 32 hex digits without
        /// hyphens.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "tn33-" + Guid.NewGuid().ToString("N"));
        string Pkg => Path.Combine(root, "pkg");
        string Inf => Path.Combine(root, "win", "inf");

        /// <summary>
        /// Entry relies on this skeleton: the x86 inf files supply the reference content, and the
        /// two class keys must exist before their subkeys are written.
        /// </summary>
        public UninstallerTests()
        {
            Directory.CreateDirectory(Path.Combine(Pkg, "x86"));
            Directory.CreateDirectory(Inf);
            File.WriteAllText(Path.Combine(Pkg, "x86", "TN33_Pcsc.inf"), "[Version]\r\nPcsc\r\n");
            File.WriteAllText(Path.Combine(Pkg, "x86", "TN33_MultiFn.inf"), "[Version]\r\nMultiFn\r\n");
            Directory.CreateDirectory(ClassKey(FelicaClass));
            Directory.CreateDirectory(ClassKey(NetTvClass));
        }

        public void Dispose() => Directory.Delete(root, true);

        string ClassKey(string guid) =>
            Path.Combine(root, "reg", "LocalMachine", "system", "controlset001", "control", "class", guid);

        // Mono のファイル版レジストリ: キーごとのフォルダ、値は values.xml。
        // InfPath の OEM inf (内容 oemContent) とその PNF を windir\inf に置く
        void Entry(string guid, string name, string id, string provider, string desc, string infPath, string oemContent)
        {
            // Each device is a numbered subkey folder under the class key, such as 0000.
            string dir = Path.Combine(ClassKey(guid), name);
            Directory.CreateDirectory(dir);
            string xml = "<values>\n";
            // Values are escaped so that the & in NetTvId is written as &amp; and values.xml stays
            // well-formed XML.
            foreach (var v in new[] { ("MatchingDeviceId", id), ("ProviderName", provider), ("DriverDesc", desc), ("InfPath", infPath) })
                xml += "<value name=\"" + v.Item1 + "\" type=\"string\">" + SecurityElement.Escape(v.Item2) + "</value>\n";
            File.WriteAllText(Path.Combine(dir, "values.xml"), xml + "</values>\n");
            File.WriteAllText(Path.Combine(Inf, infPath), oemContent);
            // The PNF name comes from the inf base name, so oem3.inf gets oem3.PNF and oem13.txt
            // gets oem13.PNF.
            File.WriteAllText(Path.Combine(Inf, Path.GetFileNameWithoutExtension(infPath) + ".PNF"), "pnf");
        }

        /// <summary>
        /// Returns the reference text, so an OEM file written with it has identical content.
        /// </summary>
        string Copy(string installer) => File.ReadAllText(Path.Combine(Pkg, "x86", installer));

        string RunUninstaller()
        {
            // Starts the assembly that contains FileComp under mono, so Main runs unchanged; the
            // path is quoted in case it contains spaces. The working directory is the package
            // folder that holds x86.
            var psi = new ProcessStartInfo("mono", "\"" + typeof(FileComp).Assembly.Location + "\"")
            {
                WorkingDirectory = Pkg,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // MONO_IOMAP=all makes Mono resolve paths without regard to case.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "reg");
            psi.EnvironmentVariables["windir"] = Path.Combine(root, "win");
            using (var p = Process.Start(psi))
            {
                // Both streams are joined so the Delete Complete messages can be checked and a
                // non-zero exit code fails the test with the full output attached.
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, output);
                return output;
            }
        }

        bool Has(string file) => File.Exists(Path.Combine(Inf, file));

        [Fact]
        public void MainDeletesTheMatchingOemFilesOfBothDrivers()
        {
            Entry(FelicaClass, "0000", FelicaId, Provider, FelicaDesc, "oem3.inf", Copy("TN33_Pcsc.inf"));
            Entry(NetTvClass, "0000", NetTvId, Provider, NetTvDesc, "oem7.inf", Copy("TN33_MultiFn.inf"));
            // This entry has the same content but a different id, provider and description, so
            // oem9 must survive.
            Entry(NetTvClass, "0001", "usb\\vid_1234&pid_0001", "Other Co.", "Other", "oem9.inf", Copy("TN33_MultiFn.inf"));
            // Windows のクラスキーには開けない Properties キーがある(Mono では大文字の名前のキーは開けず null になる)
            Directory.CreateDirectory(Path.Combine(ClassKey(FelicaClass), "Properties"));

            string output = RunUninstaller();

            Assert.Contains("Delete Complete!!oem3.inf", output);
            Assert.Contains("Delete Complete!!oem7.inf", output);
            Assert.False(Has("oem3.inf") || Has("oem3.PNF") || Has("oem7.inf") || Has("oem7.PNF"));
            Assert.True(Has("oem9.inf") && Has("oem9.PNF"));
            // The reference files in the package must not be deleted.
            Assert.True(File.Exists(Path.Combine(Pkg, "x86", "TN33_Pcsc.inf")) && File.Exists(Path.Combine(Pkg, "x86", "TN33_MultiFn.inf")));
        }

        [Fact]
        public void EntriesThatDoNotMatchEveryRuleKeepTheirFiles()
        {
            string same = Copy("TN33_Pcsc.inf");
            // Each entry breaks exactly one rule: wrong id, wrong provider, wrong description, a
            // .txt extension, or content that differs by one letter.
            Entry(FelicaClass, "0000", NetTvId, Provider, FelicaDesc, "oem10.inf", same);
            Entry(FelicaClass, "0001", FelicaId, "Other Co.", FelicaDesc, "oem11.inf", same);
            Entry(FelicaClass, "0002", FelicaId, Provider, NetTvDesc, "oem12.inf", same);
            Entry(FelicaClass, "0003", FelicaId, Provider, FelicaDesc, "oem13.txt", same);
            Entry(FelicaClass, "0004", FelicaId, Provider, FelicaDesc, "oem14.inf", same.Replace("Pcsc", "Pcsd"));
            // This entry differs only in the case of its extension and is still expected to be
            // deleted, together with its PNF.
            Entry(FelicaClass, "0005", FelicaId, Provider, FelicaDesc, "oem15.INF", same);

            string output = RunUninstaller();

            foreach (var kept in new[] { "oem10.inf", "oem11.inf", "oem12.inf", "oem13.txt", "oem14.inf" })
                Assert.True(Has(kept) && Has(Path.GetFileNameWithoutExtension(kept) + ".PNF"), kept + " is kept\n" + output);
            Assert.False(Has("oem15.INF") || Has("oem15.PNF"), output);
        }

        [Fact]
        public void FileCompareAndDeleteOemFile()
        {
            string a = Path.Combine(root, "a.inf"), same = Path.Combine(root, "same.inf");
            string longer = Path.Combine(root, "longer.inf"), other = Path.Combine(root, "other.inf");
            string missing = Path.Combine(root, "missing.inf");
            File.WriteAllText(a, "abcdef");
            File.WriteAllText(same, "abcdef");
            File.WriteAllText(longer, "abcdefg");
            File.WriteAllText(other, "abcdeg");

            // The expected results are 0 for identical content and -1 when either file is missing,
            // the lengths differ (6 versus 7 bytes) or one byte differs.
            Assert.Equal(0, new FileComp(a, same).FileCompare());
            Assert.Equal(-1, new FileComp(missing, same).FileCompare());
            Assert.Equal(-1, new FileComp(a, missing).FileCompare());
            Assert.Equal(-1, new FileComp(a, longer).FileCompare());
            Assert.Equal(-1, new FileComp(a, other).FileCompare());

            // Deleting a file that does not exist is expected to return false.
            Assert.False(new FileComp(a, same).DeleteOEMFile(missing));
        }
    }
}
