using Microsoft.Win32;
using System;
using System.Security.Cryptography;
using System.Text;

internal static class MachineIdentity
{
    /// <summary>
    /// The SHA-256 of Windows' MachineGuid, read from the 64-bit view so a 32-bit process sees the
    /// same value; the machine name stands in where there is none.
    /// </summary>
    public static string GetHash()
    {
        string id;
        using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (var key = machine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            id = key == null ? null : key.GetValue("MachineGuid") as string;
        if (String.IsNullOrEmpty(id))
            id = Environment.MachineName;
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(id))).Replace("-", "").ToLowerInvariant();
    }
}
