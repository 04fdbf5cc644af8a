/*
 * Derives an identifier for this Windows installation: the uppercase hex SHA-256 of the
 * MachineGuid registry value, read through the 64-bit registry view.
 */
using System.Security.Cryptography;
using Microsoft.Win32;

namespace GallaRia.Services;

/// <summary>Anonymous digest of this machine's stable Windows identity.</summary>
internal static class PxeMachineIdentity
{
    internal static string Current
    {
        get
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // Throws when the key or value is missing, is not a string, or is blank.
            if (key?.GetValue("MachineGuid") is not string machineGuid || string.IsNullOrWhiteSpace(machineGuid))
            {
                throw new IOException("Não foi possível identificar esta instalação do Windows.");
            }

            return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(machineGuid)));
        }
    }
}
