/*
 * Builds a fingerprint of the local Windows machine from several registry values and the system
 * volume serial. Each source is read so that any failure just gives an empty value. Placeholder or
 * too-short values are then dropped, and the rest are normalized, joined in fixed key order behind
 * a namespace prefix and hashed with SHA-256. At least two usable signals are required, otherwise
 * the call throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace GallaRia.Services;

internal static class DeviceIdentityService
{
    /// <summary>
    /// This goes in front of the hash. Changing it, the namespace, the signal keys or Normalize
    /// gives a different fingerprint for the same machine.
    /// </summary>
    private const string FingerprintVersion = "hw2";
    private const string ProductNamespace = "Lorvimex.CloneMaster+.DeviceIdentity.2026";

    internal static string CreateHardwareFingerprint()
    {
        // The ordinal SortedDictionary fixes the order of signals by key name, so the hashed text
        // does not depend on the order of this initializer.
        var rawSignals = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["machine-guid"] = ReadRegistry(
                Registry.LocalMachine,
                @"SOFTWARE\Microsoft\Cryptography",
                "MachineGuid"),
            ["system-uuid"] = ReadRegistry(
                Registry.LocalMachine,
                @"HARDWARE\DESCRIPTION\System\BIOS",
                "SystemUUID"),
            ["system-serial"] = ReadRegistry(
                Registry.LocalMachine,
                @"HARDWARE\DESCRIPTION\System\BIOS",
                "SystemSerialNumber"),
            ["baseboard"] = ReadRegistry(
                Registry.LocalMachine,
                @"HARDWARE\DESCRIPTION\System\BIOS",
                "BaseBoardProduct"),
            ["bios-version"] = ReadRegistry(
                Registry.LocalMachine,
                @"HARDWARE\DESCRIPTION\System\BIOS",
                "BIOSVersion"),
            ["system-volume"] = GetSystemVolumeSerial()
        };
        var signals = rawSignals
            .Where(pair => IsMeaningful(pair.Value))
            .Select(pair => $"{pair.Key}={Normalize(pair.Value)}")
            .ToArray();
        // Unusable signals are left out rather than hashed as blanks. A source that stops
        // answering therefore changes the fingerprint, and with fewer than two left the call
        // throws instead.
        if (signals.Length < 2)
        {
            throw new InvalidOperationException(
                "Não foi possível obter sinais de hardware suficientes para identificar este equipamento.");
        }

        // The hashed text is the namespace followed by pairs such as baseboard=value, joined with
        // '|'. The result is 'hw2:' followed by 64 lowercase hex digits.
        var material = $"{ProductNamespace}|{string.Join("|", signals)}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(material));
        return $"{FingerprintVersion}:{Convert.ToHexString(hash).ToLowerInvariant()}";
    }

    private static string ReadRegistry(RegistryKey root, string path, string name)
    {
        try
        {
            using var key = root.OpenSubKey(path);
            // Multi-string values are joined with spaces, and other types such as numbers use
            // ToString. A missing key or value, or any exception, gives an empty string that
            // IsMeaningful later rejects.
            return key?.GetValue(name) switch
            {
                string value => value,
                string[] values => string.Join(" ", values),
                object value => value.ToString() ?? "",
                _ => ""
            };
        }
        catch
        {
            return "";
        }
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetVolumeInformation(
        string? rootPathName,
        StringBuilder? volumeNameBuffer,
        int volumeNameSize,
        out uint volumeSerialNumber,
        out uint maximumComponentLength,
        out uint fileSystemFlags,
        StringBuilder? fileSystemNameBuffer,
        int fileSystemNameSize);

    private static string GetSystemVolumeSerial()
    {
        try
        {
            // Only the serial is wanted, so the name buffers are null with zero size. The serial
            // becomes eight uppercase hex digits, which Normalize later lowercases.
            var root = Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\";
            return GetVolumeInformation(
                root,
                null,
                0,
                out var serial,
                out _,
                out _,
                null,
                0)
                ? serial.ToString("X8")
                : "";
        }
        catch
        {
            return "";
        }
    }

    private static bool IsMeaningful(string value)
    {
        var normalized = Normalize(value);
        // Rejects values with fewer than four letters or digits after normalizing, the listed
        // placeholder texts, and values made only of zeros or 'f'. For example, an all-zero UUID
        // normalizes to 32 zeros and is dropped.
        return normalized.Length >= 4
            && normalized is not "none" and not "defaultstring" and not "tobefilledbyoem" and not "unknown"
            && !normalized.All(character => character is '0' or 'f' or '-');
    }

    private static string Normalize(string value)
    {
        // Keeps only letters and digits after lowercasing, so 'To Be Filled By O.E.M.' becomes
        // 'tobefilledbyoem' and matches the placeholder check.
        return new string(value.Trim().ToLowerInvariant()
            .Where(char.IsLetterOrDigit)
            .ToArray());
    }
}
