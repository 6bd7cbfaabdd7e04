using Microsoft.Win32;
using System;

public static class AccessDatabaseDetector
{
    /// <summary>
    /// Looks for an installed Microsoft Office version and returns its edition and bitness.
    /// </summary>
    public static string GetAccessDatabaseEngineInfo()
    {
        // Ordered newest first, so the newest installed version that yields a bitness wins.
        string[] officeVersions = { "16.0", "15.0", "14.0", "12.0" };

        foreach (var version in officeVersions)
        {
            string regKey = $@"SOFTWARE\Microsoft\Office\{version}\Common\InstallRoot";

            using var key = Registry.LocalMachine.OpenSubKey(regKey);
            if (key != null)
            {
                string bitness = GetOfficeBitness(@"SOFTWARE\Microsoft\Office\ClickToRun\Configuration");
                // A version is reported only when bitness is known; otherwise the loop moves on to
                // the next older version.
                if (bitness != "Unknown")
                {
                    return $"Microsoft Office {GetOfficeFriendlyName(version)} ({bitness})";
                }
            }
        }
        // Callers always get a message string, never null.
        return "No supported Microsoft Access Database Engine found.";
    }

    /// <summary>
    /// Determines whether the Office installation is 32-bit or 64-bit.
    /// </summary>
    private static string GetOfficeBitness(string clickToRunKey)
    {
        using var ctrKey = Registry.LocalMachine.OpenSubKey(clickToRunKey);
        if (ctrKey != null)
        {
            // A missing or non-string Platform value yields "Unknown".
            return ctrKey.GetValue("Platform") as string ?? "Unknown";
        }

        // Legacy Office (MSI-based): the caller found the version's InstallRoot key in this
        // process's registry view, and Office registers it in the view of its own bitness.
        return Environment.Is64BitProcess ? "64-bit" : "32-bit";
    }

    /// <summary>
    /// Converts version numbers to friendly Office editions.
    /// </summary>
    private static string GetOfficeFriendlyName(string version)
    {
        return version switch
        {
            "16.0" => "2016/2019/2021/365",
            "15.0" => "2013",
            "14.0" => "2010",
            "12.0" => "2007",
            _ => "Unknown Version"
        };
    }
}
