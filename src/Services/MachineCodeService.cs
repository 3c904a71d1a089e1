/*
 * Derives a machine identifier by joining the registry MachineGuid, machine name and OS version
 * string, hashing with SHA-256 and keeping 16 hex characters behind a fixed prefix. Any change to
 * these inputs yields a different code.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace DordeTix.Services;

public class MachineCodeService
{
    public string GetMachineCode()
    {
        try
        {
            var machineGuid = ReadMachineGuid();

            // Blank parts are dropped, so a missing MachineGuid just shortens the joined string.
            var raw = string.Join("|", new[]
            {
                machineGuid,
                Environment.MachineName,
                Environment.OSVersion.VersionString
            }.Where(x => !string.IsNullOrWhiteSpace(x)));

            // Reached only if every part above was blank.
            if (string.IsNullOrWhiteSpace(raw))
            {
                raw = Environment.MachineName + "|" + Environment.UserName;
            }

            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
            // 16 hex characters are the first 8 bytes of the hash.
            return "BK-DARK-" + Convert.ToHexString(bytes)[..16];
        }
        catch
        {
            // Adds the user name, so this code differs from the normal path's for the same
            // machine.
            var raw = Environment.MachineName + "|" + Environment.UserName + "|" + Environment.OSVersion.VersionString;
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
            return "BK-DARK-" + Convert.ToHexString(bytes)[..16];
        }
    }

    private static string ReadMachineGuid()
    {
        try
        {
            // A missing key or value yields an empty string, which the caller filters out.
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid")?.ToString() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }
}
