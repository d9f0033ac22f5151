/*
 * Removes two driver packages in turn: it builds a Driver for each from a hardware ID, a
 * description, the installer INF path and a device class registry key, then calls uninstallDriver.
 * The four local strings are reused for the second driver once the first has finished.
 */
using Microsoft.Win32;
using System;
using System.Security.AccessControl;

namespace TN33Uninstaller
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.Out.WriteLine("Start to delete OEM Inf File!!");

            // Driver内訳
            // FeliCa
            String matchingDeviceId = "{3ad8e9dd-2bea-48d1-925a-22bad43974c9}\\pcsconnfcbus";
            String driverDesc = "TN33_NFC based PCSC SmartCard Reader";
            // Relative path, so it resolves against the process working directory; this INF is the
            // reference copy compared byte for byte with the installed one.
            String installInfPath = ".\\x86\\TN33_Pcsc.inf";
            String subKey_Oya = "SYSTEM\\ControlSet001\\Control\\Class\\{50DD5230-BA8A-11D1-BF5D-0000F805F530}";

            Driver felica = new Driver(matchingDeviceId, driverDesc, installInfPath, subKey_Oya);
            felica.uninstallDriver();

            // ネットTV
            matchingDeviceId = "usb\\vid_04cc&pid_2533";
            driverDesc = "TN33_NFC";
            installInfPath = ".\\x86\\TN33_MultiFn.inf";
            subKey_Oya = "SYSTEM\\ControlSet001\\Control\\Class\\{36fc9e60-c465-11cf-8056-444553540000}";

            Driver netTv = new Driver(matchingDeviceId, driverDesc, installInfPath, subKey_Oya);
            netTv.uninstallDriver();
        }
    }
}
