/*
 * The CLI operation's component state for status: the tools receipt cli-tools.json beside the
 * agent must be private, as GuestVersions requires, and every tool it lists must be present.
 */
using System.Text.Json.Nodes;

namespace Cage.GuestClipboard;

internal static class WindowsCliRpc
{
    internal static JsonObject ComponentStatus()
    {
        bool installed = false;
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "cli-tools.json");
            Pairing.PrivateFile(path);
            if (JsonNode.Parse(File.ReadAllBytes(path)) is JsonObject receipt)
            {
                var tools = new[] { "python", "gallebex", "git_bash", "gh" }.Select(name => receipt[name]?.GetValue<string>()).Where(tool => tool != null).ToArray();
                installed = tools.Length > 0 && tools.All(tool => Path.IsPathRooted(tool) && File.Exists(tool));
            }
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { } catch (System.Text.Json.JsonException) { } catch (InvalidOperationException) { }
        return new() { ["installed"] = installed, ["ready"] = installed, ["reason"] = installed ? "" : "cli_components_missing" };
    }
}
