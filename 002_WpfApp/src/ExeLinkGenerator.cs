/*
 * Registers a custom URL scheme in the Windows registry that launches a given program, and returns
 * the link text for it. The scheme name comes from the program's file name. The write goes under
 * HKEY_CLASSES_ROOT, which is why administrator rights are demanded first.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Security.Principal;
using System.Text.RegularExpressions;

public static class ExeLinkGenerator
{
    public static string CreateExeLink(string exePath)
    {
        if (string.IsNullOrWhiteSpace(exePath))
            throw new ArgumentNullException(nameof(exePath));

        if (!File.Exists(exePath))
            throw new FileNotFoundException("exe 不存在", exePath);

        if (!IsAdministrator())
            throw new InvalidOperationException("需要管理员权限运行一次");

        exePath = Path.GetFullPath(exePath);

        // A URL scheme takes only ASCII letters, digits, '+', '-' and '.', so any other character
        // of the file name is left out.
        string exeName = Regex.Replace(Path.GetFileNameWithoutExtension(exePath).ToLowerInvariant(), "[^a-z0-9+.-]", "");
        string protocol = $"open-{exeName}";

        RegisterProtocol(protocol, exePath);

        return $"{protocol}://";
    }

    private static void RegisterProtocol(string protocol, string exePath)
    {
        using var key = Registry.ClassesRoot.CreateSubKey(protocol);
        key.SetValue("", $"URL:{protocol}");
        // The empty "URL Protocol" value marks the key as a URL scheme. The command holds only the
        // quoted path, so the link text is not passed to the program.
        key.SetValue("URL Protocol", "");

        using var cmd = key.CreateSubKey(@"shell\open\command");
        cmd.SetValue("", $"\"{exePath}\"");
    }

    private static bool IsAdministrator()
    {
        WindowsIdentity id = WindowsIdentity.GetCurrent();
        WindowsPrincipal p = new WindowsPrincipal(id);
        return p.IsInRole(WindowsBuiltInRole.Administrator);
    }
}
