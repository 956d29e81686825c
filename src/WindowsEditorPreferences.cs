/*
 * Reads the workspace trust setting from the editor's user settings file. When the key is absent,
 * it is inserted as false through a temporary copy.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cage.GuestClipboard;

internal static class WindowsEditorPreferences
{
    internal const string TrustKey = "security.workspace.trust.enabled";

    /// <summary>
    /// Returns an explicit boolean if present, or false after inserting it. Returns null for a
    /// reparse-point or oversized file, non-object JSON, invalid JSON or a non-boolean value;
    /// reparse-point directories throw instead.
    /// </summary>
    internal static bool? TrustDefault(string cageEditorHome)
    {
        var user = Path.Combine(cageEditorHome, "User");
        if ((Directory.Exists(cageEditorHome) &&
                new DirectoryInfo(cageEditorHome).Attributes
                    .HasFlag(FileAttributes.ReparsePoint)) ||
            (Directory.Exists(user) && new DirectoryInfo(user).Attributes
                .HasFlag(FileAttributes.ReparsePoint)))
            throw new InvalidDataException("editor_package_invalid");
        Directory.CreateDirectory(user);
        var settings = Path.Combine(user, "settings.json");
        var text = "{}";
        if (File.Exists(settings))
        {
            var file = new FileInfo(settings);
            if (file.Attributes.HasFlag(FileAttributes.ReparsePoint) ||
                file.Length > WindowsFilePublication.MaximumBytes) return null;
            using var stream = new FileStream(settings, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Delete);
            // The length is checked again on the open stream, because the file may change after
            // the FileInfo check.
            if (stream.Length > WindowsFilePublication.MaximumBytes) return null;
            using var reader = new StreamReader(stream);
            text = reader.ReadToEnd();
        }
        try
        {
            using var document = JsonDocument.Parse(text, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
            });
            if (document.RootElement.ValueKind != JsonValueKind.Object) return null;
            if (document.RootElement.TryGetProperty(TrustKey, out var explicitValue))
                return explicitValue.ValueKind is JsonValueKind.True or
                        JsonValueKind.False
                    ? explicitValue.GetBoolean() : null;
            // BytesConsumed after StartObject covers leading whitespace, comments and the brace,
            // and is turned into a char offset; for "{}" the patch goes in at index 1.
            var bytes = Encoding.UTF8.GetBytes(text);
            var reader = new Utf8JsonReader(bytes, new JsonReaderOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
            });
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject) return null;
            var insert = Encoding.UTF8.GetCharCount(bytes, 0,
                (int)reader.BytesConsumed);
            // A comma is needed only when existing properties follow the inserted one.
            var separator = document.RootElement.EnumerateObject().Any() ? "," : "";
            var patch = $"\n  \"{TrustKey}\": false{separator}\n";
            var replacement = text.Insert(insert, patch);
            // The patched text goes to a uniquely named sibling handed to
            // WindowsFilePublication.Replace; the finally removes the sibling if it remains.
            var stage = $"{settings}.{Guid.NewGuid():N}.tmp";
            try
            {
                File.WriteAllText(stage, replacement, new UTF8Encoding(false));
                WindowsFilePublication.Replace(stage, settings).GetAwaiter().GetResult();
            }
            finally
            {
                if (File.Exists(stage)) File.Delete(stage);
            }
            return false;
        }
        catch (JsonException) { return null; }
    }
}
