/*
 * Grants a local account NTFS and SMB access to a directory published as a network share, and
 * removes that access again. EnsureAsync first sets the folder ACL with icacls. It then runs one
 * PowerShell script that recreates the share if its path differs, revokes every other Allow entry
 * and grants the account. RemoveAsync deletes the share and strips the account's grant from the
 * folder. Both go through RunPowerShellAsync and RunAsync, which start a child process, capture
 * its output and throw when the exit code is nonzero.
 */
using System.Diagnostics;
using System.Security.Principal;
using System.Text;

namespace GallaRia.Services;

/// <summary>Integra a conta PXE aos ACLs e SMBs do Windows.</summary>
internal sealed class WindowsPxeShareManager(string accountName = "LorvimexPxeReader") : IPxeShareManager
{
    public async Task EnsureAsync(string name, string directory, CancellationToken token, bool writable = false)
    {
        var user = Environment.MachineName + "\\" + accountName;
        // Translating to a SID lets icacls use the *SID form; Translate throws if the
        // machine-local account does not exist.
        var sid = new NTAccount(user).Translate(typeof(SecurityIdentifier)).Value;
        var access = writable ? "M" : "RX";
        var shareAccess = writable ? "Change" : "Read";
        // /grant:r replaces this SID's existing explicit grants instead of adding to them, and
        // (OI)(CI) makes the grant inherit to files and subfolders; a read-only call yields
        // (OI)(CI)(RX).
        await RunAsync(Path.Combine(Environment.SystemDirectory, "icacls.exe"), [directory,
            "/grant:r", $"*{sid}:(OI)(CI)({access})"], token);
        // Revoking every Allow entry that is not exactly this user with this right leaves the
        // share granting only the account, even when the share already existed with other
        // permissions.
        var script = "$ErrorActionPreference='Stop'; $share=Get-SmbShare -Name " + Quote(name)
            + " -ErrorAction SilentlyContinue; if($share -and $share.Path -ne " + Quote(directory)
            + ") { $share | Remove-SmbShare -Force; $share=$null }; "
            + $"if(-not $share) {{ New-SmbShare -Name {Quote(name)} -Path {Quote(directory)} "
            + $"-{shareAccess}Access {Quote(user)} -FolderEnumerationMode AccessBased | Out-Null }}; "
            + "$aces=Get-SmbShareAccess -Name " + Quote(name) + "; "
            + $"foreach($ace in $aces) {{ if($ace.AccessControlType -eq 'Allow' -and ($ace.AccountName -ne {Quote(user)} "
            + $"-or $ace.AccessRight -ne '{shareAccess}')) {{ Revoke-SmbShareAccess -Name {Quote(name)} "
            + "-AccountName $ace.AccountName -Force } }; "
            + $"Grant-SmbShareAccess -Name {Quote(name)} -AccountName {Quote(user)} -AccessRight {shareAccess} -Force | Out-Null";
        await RunPowerShellAsync(script, token);
    }

    public Task RemoveAsync(string name, CancellationToken token)
    {
        // Only the images share or shares the catalog recognizes can be removed, so any other name
        // is refused before a script runs.
        if (name != "LorvimexImages$" && !PxeCatalogPublisher.IsManagedImageShare(name))
            throw new IOException("Compartilhamento fora do catálogo PXE.");
        var script = "$share=Get-SmbShare -Name " + Quote(name) + " -ErrorAction SilentlyContinue; "
            + "if($share) { $path=$share.Path; $share | Remove-SmbShare -Force; "
            + "$user=Get-LocalUser -Name " + Quote(accountName) + " -ErrorAction SilentlyContinue; "
            + "if($user -and (Test-Path -LiteralPath $path)) { & icacls.exe $path /remove:g ('*'+$user.SID.Value) | Out-Null } }";
        return RunPowerShellAsync(script, token);
    }

    /// <summary>
    /// PowerShell single-quoted literals escape a quote by doubling it, so it's becomes 'it''s'.
    /// </summary>
    private static string Quote(string value) => "'" + value.Replace("'", "''") + "'";
    /// <summary>
    /// -EncodedCommand takes Base64 of the UTF-16LE script, so the script text needs no
    /// command-line quoting.
    /// </summary>
    internal static Task<string> RunPowerShellAsync(string script, CancellationToken token,
        bool acceptFailure = false)
        => RunAsync(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell"
        + Path.DirectorySeparatorChar + "v1.0" + Path.DirectorySeparatorChar + "powershell.exe"), [
        "-NoProfile", "-NonInteractive", "-EncodedCommand",
        Convert.ToBase64String(Encoding.Unicode.GetBytes(script))], token, acceptFailure);

    internal static async Task<string> RunAsync(string executable, IEnumerable<string> arguments,
        CancellationToken token, bool acceptFailure = false)
    {
        var info = new ProcessStartInfo(executable) {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true };
        // PSModulePath is set to the system and Program Files module folders, so the SMB and
        // local-account cmdlets load from there, not from an inherited module path.
        if (Path.GetFileName(executable).Equals("powershell.exe", StringComparison.OrdinalIgnoreCase)) {
            info.Environment["PSModulePath"] = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "Modules")
                + ";" + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WindowsPowerShell", "Modules");
        }
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        using var process = Process.Start(info) ?? throw new IOException("Não foi possível configurar o catálogo PXE.");
        // Cancellation kills the whole process tree; InvalidOperationException is ignored because
        // the process may already have exited.
        using var registration = token.Register(() => { try { process.Kill(true); } catch (InvalidOperationException) { } });
        // Both streams are read concurrently before waiting for exit, so a full pipe buffer cannot
        // block the child.
        var output = process.StandardOutput.ReadToEndAsync(token);
        var error = process.StandardError.ReadToEndAsync(token);
        await process.WaitForExitAsync(token);
        var result = await output; var details = await error;
        // Alguns cmdlets gravam advertências como PowerShell error; apenas o exit code decide falha.
        if (process.ExitCode != 0 && !acceptFailure)
            throw new IOException((string.IsNullOrWhiteSpace(details) ? result : details).Trim());
        return result;
    }
}
