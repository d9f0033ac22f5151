/*
 * Finds and deletes one driver's installed INF file and its PNF companion. uninstallDriver walks
 * each subkey of the given device class key under HKLM and reads four values from it. A subkey
 * matches only when its hardware ID, provider and description equal this object's fields and its
 * InfPath ends in .inf or .INF. For a match, FileComp compares the installer's INF with the file
 * of that name under %windir%\inf, and both files are deleted only if their bytes are identical.
 */
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;

namespace TN33Uninstaller
{
    class Driver
    {
        // OEM0.infを消すために以下の情報を照合する(NFC,TV両方)
        private string MatchingDeviceId;
        private string DriverDesc;
        private string ProviderName;
        private string InstallInfPath;
        // "HKLM\SYSTEM\ControlSet001\Control\Class\<アダプタクラスGUID>"
        private string SubKey_Oya;
        // RegistryからDriverDescを元に見つかるINFファイルのパス指定(消除用）
        private string OEMInfPath;
        // INFファイルに紐づくPNFファイルのパス指定
        private string OEMPnfPath;
        // INFファイルが格納されているパス
        private string OEMInfPath_mae = Environment.GetEnvironmentVariable("windir") + "\\inf";

        public Driver(string matchingDeviceID, string driverDesc, string installInfPath, string subKey_Oya)
        {
            MatchingDeviceId = matchingDeviceID;
            DriverDesc = driverDesc;
            // The same for every Driver, so a subkey matches only if its ProviderName value equals
            // this literal exactly.
            ProviderName = "EVREVEX FORMS CO.,LTD.";
            InstallInfPath = installInfPath;
            SubKey_Oya = subKey_Oya;
        }

        // ドライバを消除する
        public void uninstallDriver()
        {
            int retCode = 0;

            // HKLM(レジストリ)の各情報取得
            RegistryKey rootKey = Registry.LocalMachine.OpenSubKey(SubKey_Oya, true);
            string[] childKeys = rootKey.GetSubKeyNames();

            for (var count = 0; count < childKeys.Length; count++)
            {
                // Reset for each subkey so an earlier mismatch does not exclude later subkeys; any
                // failed check below leaves it nonzero, so only a subkey passing all four checks
                // is processed.
                retCode = 0;
                // HKLM配下を1つずつ開く
                // 読むだけなので読み取り専用で開き、開けないキー(Propertiesなど)は対象外
                RegistryKey childKey;
                try
                {
                    childKey = rootKey.OpenSubKey(childKeys[count], false);
                }
                catch (SecurityException)
                {
                    continue;
                }
                if (childKey == null)
                {
                    continue;
                }

                // A missing value falls back to a placeholder string that fails the equality
                // checks below, so subkeys without these values are skipped.
                string matchingDeviceID = (string)childKey.GetValue("MatchingDeviceId", "不明");

                string providerName = (string)childKey.GetValue("ProviderName", "不明");

                string driverDesc = (string)childKey.GetValue("DriverDesc", "不明");

                string infPath = (string)childKey.GetValue("InfPath", "不明");

                // 引数で渡したデバイスIDと一致しているか
                if (matchingDeviceID != MatchingDeviceId)
                {
                    retCode = 1;
                }

                // ベンダー名が一致するか
                if (providerName != ProviderName)
                {
                    retCode = 2;
                }

                // ドライバ説明が引数で渡したものと一致するか
                if (driverDesc != DriverDesc)
                {
                    retCode = 3;
                }

                // infファイル名でなかったら対象外(HKLMのInfPath，"oemXXXXXX.inf"となっていることが多い)
                if ( !infPath.EndsWith(".inf") && !infPath.EndsWith(".INF"))
                {
                    retCode = 4;
                }

                // HKLMをもとに該当レジストリが消除対象のものならOEM*.inf・*.pnfを消除
                if (retCode == 0)
                {
                    int compRes = -1;
                    // infファイル・pnfファイルの存在チェック（HKLMから取得したinfファイル名から）
                    OEMInfPath = OEMInfPath_mae + "\\" + infPath;

                    // inf + ".PNF"はpnfファイル名
                    if (infPath.LastIndexOf('.') != -1)
                    {
                        // For example, an InfPath of oem12.inf gives %windir%\inf\oem12.PNF; the
                        // .inf check above guarantees a dot, so this path is always refreshed for
                        // a matching subkey.
                        OEMPnfPath = OEMInfPath_mae + "\\" + infPath.Substring(0, infPath.LastIndexOf('.')) + ".PNF";
                    }

                    // HKLMの情報をもとに見つかったINFファイル（OEM.inf）がインストーラと一致するか
                    FileComp fileComp = new FileComp(InstallInfPath, OEMInfPath);
                    // A result of 0 requires both files to exist, have equal length and match byte
                    // for byte.
                    compRes = fileComp.FileCompare();

                    if (compRes == 0)
                    {
                        // The PNF is deleted before the INF; DeleteOEMFile catches its own
                        // exceptions and returns false, so the INF deletion still runs if the PNF
                        // deletion fails.
                        fileComp.DeleteOEMFile(OEMPnfPath);
                        fileComp.DeleteOEMFile(OEMInfPath);
                        Console.Out.WriteLine("Delete Complete!!{0}", infPath);
                    }
                }
                childKey.Close();
            }
            rootKey.Close();
        }
    }
}
