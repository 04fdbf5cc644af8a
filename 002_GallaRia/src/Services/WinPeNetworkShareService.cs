/*
 * Turns a UNC path into its \\server\share root and maps that root through the Windows
 * WNetAddConnection2W call, giving no local drive letter. Connect runs GetShareRoot first, so a
 * deeper folder path is accepted and cut down to its share.
 */
using System.Runtime.InteropServices;

namespace GallaRia.Services;

internal static class WinPeNetworkShareService
{
    /// <summary>
    /// Fields stay in this order and sequential layout because the native call reads them by
    /// position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NetResource
    {
        public int Scope;
        public int Type;
        public int DisplayType;
        public int Usage;
        public string? LocalName;
        public string? RemoteName;
        public string? Comment;
        public string? Provider;
    }

    private const int ResourceTypeDisk = 1;

    [DllImport("mpr.dll", EntryPoint = "WNetAddConnection2W", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection2(
        ref NetResource networkResource,
        string? password,
        string? userName,
        int flags);

    /// <summary>
    /// Needs a leading \\ and at least two non-empty segments, neither of them "." or "..". For
    /// example, "\\srv\dados\sub\" gives "\\srv\dados". Null is treated as empty and is rejected.
    /// </summary>
    public static string GetShareRoot(string path)
    {
        string value = (path ?? string.Empty).Trim();
        string[] parts = value.TrimEnd('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        if (!value.StartsWith(@"\\", StringComparison.Ordinal) || parts.Length < 2 ||
            parts[0] is "." or ".." || parts[1] is "." or "..")
            throw new ArgumentException(
                @"Informe um caminho como \\servidor\pasta.", nameof(path));
        return $@"\\{parts[0]}\{parts[1]}";
    }

    public static void Connect(string shareRoot, string userName, string password)
    {
        // LocalName stays null, so no drive letter is bound.
        var resource = new NetResource
        {
            Type = ResourceTypeDisk,
            RemoteName = GetShareRoot(shareRoot)
        };
        int result = WNetAddConnection2(ref resource, password, userName, flags: 0);
        // Any non-zero return code is raised as a Win32Exception that carries that code.
        if (result != 0) throw new System.ComponentModel.Win32Exception(result);
    }
}
