/*
 * Validates a host request to set the time zone, locale and browser language for one Windows user
 * profile, stores the new values in a per-VM JSON config, then applies them through a PowerShell
 * child process. Apply drives the flow. It checks the request's shape and formats, then reads the
 * config through ProtectedConfig, which rejects it unless the path, size, owner and ACL checks
 * pass. It writes the updated JSON with PublishConfig before running the script. If the script
 * fails or is cancelled, the original config bytes are published again.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Cage.GuestClipboard;

static class WindowsSystemSettings
{
    internal static async Task Apply(JsonObject settings, Guid vm, string sid, CancellationToken token)
    {
        var size = settings.Count;
        // The request holds action, timezone and locale, plus an optional fourth key. Only the
        // count is checked here, so a fourth key other than browser_language fails later in
        // BrowserLanguage.
        if (size is not (3 or 4) || settings["action"]?.GetValue<string>() != "apply")
        {
            throw new InvalidDataException("settings_invalid");
        }
        var zone = settings["timezone"]?.GetValue<string>() ?? "";
        var locale = settings["locale"]?.GetValue<string>() ?? "";
        // The IANA zone is mapped to a Windows ID, e.g. "Europe/Berlin" to "W. Europe Standard
        // Time". The character patterns on the Windows ID, locale and SID keep quotes out of
        // values that are later spliced into single-quoted PowerShell strings.
        if (zone.Length > 128 ||
            !TimeZoneInfo.TryConvertIanaIdToWindowsId(zone, out var windowsZone) ||
            !Regex.IsMatch(windowsZone, "^[A-Za-z0-9 ()._+-]+$") ||
            !Regex.IsMatch(locale, @"^[a-zA-Z]{2,3}_[a-zA-Z]{2,3}\.UTF-8$") ||
            !Regex.IsMatch(sid, @"^S-1-5-21-\d+-\d+-\d+-\d+$"))
        {
            throw new InvalidDataException("settings_invalid");
        }
        // Strips the six-character ".UTF-8" suffix and swaps the separator, so "en_US.UTF-8"
        // becomes culture "en-US". GetCultureInfo throws on an unknown name.
        var culture = System.Globalization.CultureInfo.GetCultureInfo(
            locale[..^6].Replace('_', '-'));
        // The result is unused. The call only throws when the zone is not installed, which happens
        // before any file is touched.
        TimeZoneInfo.FindSystemTimeZoneById(windowsZone);
        var configPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Cage Guest Bridge",
            vm.ToString("D"),
            "guest-config.json");
        // Keeps the exact original bytes so the failure path can restore them byte for byte.
        var previous = ProtectedConfig(configPath);
        var config = JsonNode.Parse(previous)
            as JsonObject ?? throw new InvalidDataException("settings_config_invalid");
        if (config["network_mode"]?.GetValue<string>() != "packet")
        {
            throw new InvalidDataException("settings_config_invalid");
        }
        // With three keys, the language already stored in the config is revalidated instead, so a
        // missing or malformed stored value also rejects the request.
        var language = size == 4
            ? BrowserLanguage(settings)
            : BrowserLanguage(new JsonObject
            {
                ["browser_language"] = config["language"]?.DeepClone()
            });
        config["timezone"] = zone;
        config["locale"] = locale;
        config["language"] = language;
        // The new config is published before the system change, and failures below roll it back.
        PublishConfig(configPath, System.Text.Encoding.UTF8.GetBytes(
            config.ToJsonString()));
        var profileKey =
            $@"Registry::HKEY_USERS\{sid}\Control Panel\International";
        // The script reads the old zone, system locale and profile values first, so its catch can
        // put them back and rethrow. Test-Path fails when the user's hive is not loaded under
        // HKEY_USERS. Locale is the LCID as eight hex digits, e.g. 1033 becomes 00000409.
        var script = $@"$ErrorActionPreference='Stop';$key='{profileKey}';if(!(Test-Path -LiteralPath $key)){{throw 'gui_profile_not_loaded'}};$before=Get-ItemProperty -LiteralPath $key;$zone=(Get-TimeZone).Id;$system=(Get-WinSystemLocale).Name;try{{Set-TimeZone -Id '{windowsZone}';Set-ItemProperty -LiteralPath $key -Name LocaleName -Value '{culture.Name}';Set-ItemProperty -LiteralPath $key -Name Locale -Value '{culture.LCID:X8}';Set-WinSystemLocale -SystemLocale '{culture.Name}'}}catch{{Set-TimeZone -Id $zone;Set-ItemProperty -LiteralPath $key -Name LocaleName -Value $before.LocaleName;Set-ItemProperty -LiteralPath $key -Name Locale -Value $before.Locale;Set-WinSystemLocale -SystemLocale $system;throw}}";
        var start = new System.Diagnostics.ProcessStartInfo(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            @"System32\WindowsPowerShell\v1.0\powershell.exe"))
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        // "-Command -" makes PowerShell read the script from standard input.
        foreach (var argument in new[]
        {
            "-NoLogo",
            "-NoProfile",
            "-NonInteractive",
            "-Command",
            "-"
        }) start.ArgumentList.Add(argument);
        try
        {
            using var process = System.Diagnostics.Process.Start(start)
                ?? throw new InvalidDataException("settings_apply_failed");
            // Cancellation kills the whole process tree. WaitForExitAsync then throws, which
            // reaches the catch and restores the config.
            using var cancel = token.Register(() =>
            {
                try { process.Kill(true); } catch { }
            });
            // Both output pipes are drained concurrently so the child cannot block on a full
            // buffer.
            var output = process.StandardOutput.BaseStream.CopyToAsync(
                Stream.Null, token);
            var errors = process.StandardError.BaseStream.CopyToAsync(
                Stream.Null, token);
            await process.StandardInput.WriteLineAsync(script);
            // Closing stdin ends the input, letting PowerShell run the script and exit.
            process.StandardInput.Close();
            await process.WaitForExitAsync(token);
            await Task.WhenAll(output, errors);
            if (process.ExitCode != 0)
                throw new InvalidDataException("settings_apply_failed");
        }
        catch
        {
            // Runs on a nonzero exit code, a failed start or cancellation, and writes back the
            // original bytes before rethrowing.
            PublishConfig(configPath, previous);
            throw;
        }
    }

    internal static string BrowserLanguage(JsonObject settings)
    {
        // Accepts a primary tag of two or three letters followed by subtags of two to eight
        // alphanumerics, e.g. "de-CH". Values such as "en_US" or an empty string are rejected.
        var language = settings["browser_language"]?.GetValue<string>() ?? "";
        if (language.Length > 128 || !Regex.IsMatch(language,
            "^[A-Za-z]{2,3}(-[A-Za-z0-9]{2,8})*$"))
            throw new InvalidDataException("settings_invalid");
        return language;
    }

    static byte[] ProtectedConfig(string path)
    {
        var info = new FileInfo(path);
        // Every ancestor directory is checked, so a reparse point anywhere on the path rejects the
        // config.
        for (var parent = info.Directory; parent is not null; parent = parent.Parent)
        {
            if (parent.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new InvalidDataException("settings_config_invalid");
        }
        if (!info.Exists || info.Length is < 1 or > 16384 || info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new InvalidDataException("settings_config_invalid");
        var acl = info.GetAccessControl();
        var owner = acl.GetOwner(typeof(SecurityIdentifier))?.Value;
        // The owner must be one of the two listed SIDs. A missing owner gives null and fails.
        if (owner is not ("S-1-5-18" or "S-1-5-32-544"))
            throw new InvalidDataException("settings_config_invalid");
        // Any Allow rule, inherited or explicit, that grants one of these rights to another
        // identity rejects the file. Deny rules are not considered.
        const FileSystemRights write = FileSystemRights.CreateFiles |
            FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes |
            FileSystemRights.WriteAttributes | FileSystemRights.Delete |
            FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;
        foreach (FileSystemAccessRule rule in acl.GetAccessRules(
                     true, true, typeof(SecurityIdentifier)))
        {
            if (rule.AccessControlType == AccessControlType.Allow &&
                (rule.FileSystemRights & write) != 0 &&
                rule.IdentityReference.Value is not ("S-1-5-18" or "S-1-5-32-544"))
                throw new InvalidDataException("settings_config_invalid");
        }
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Delete);
        // The length is checked again on the open stream, since the file may change between the
        // FileInfo checks and the open.
        if (stream.Length is < 1 or > 16384)
            throw new InvalidDataException("settings_config_invalid");
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    static void PublishConfig(string path, byte[] data)
    {
        // A random 32-hex-digit suffix keeps concurrent writers from sharing a temporary file in
        // the same directory.
        var replacement = $"{path}.{Guid.NewGuid():N}.part";
        // The finally removes the temporary file if any step throws or leaves it behind.
        try
        {
            File.WriteAllBytes(replacement, data);
            // The target's current ACL is copied onto the temporary file before that file is
            // handed to Replace.
            var acl = new FileInfo(path).GetAccessControl();
            new FileInfo(replacement).SetAccessControl(acl);
            WindowsFilePublication.Replace(replacement, path).GetAwaiter().GetResult();
        }
        finally { if (File.Exists(replacement)) File.Delete(replacement); }
    }
}
