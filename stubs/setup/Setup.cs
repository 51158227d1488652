using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

// Stand-in for the Inno Setup setup that the installer downloads and starts. Like the real
// setup it records the uninstall entry under the AppId; it installs nothing else.

internal static class Setup
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{7B1C2A0E-5F4A-4D3B-9C21-0A6E2F3D4C5B}_is1";

    private static void Main(string[] args)
    {
        // The installer names the file "…-Setup-<version>.exe", so the version is read from there.
        string name = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
        string version = name.Substring(name.LastIndexOf("-Setup-", StringComparison.Ordinal) + 7);
        string lang = "en";
        foreach (string a in args)
            if (a.StartsWith("/LANG=", StringComparison.OrdinalIgnoreCase)) lang = a.Substring(6);

        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(UninstallKey))
        {
            k.SetValue("DisplayVersion", version);
            k.SetValue("Inno Setup: Language", lang);
        }
        Console.WriteLine("Setup registered Track2go v" + version + " (language " + lang + ").");
    }
}
