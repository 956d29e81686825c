/*
 * Stages a browser paste as a pending transfer keyed by a random id. Start checks the tab against
 * the proof and records target, focus, clipboard revision and declared length; Chunk appends
 * base64 pieces in strict sequence; Finish checks that the data is complete and that target and
 * focus are unchanged, writes text or PNG to the clipboard and runs the paste callback. All
 * transfers share one static dictionary, and Start, Chunk and Finish first drop entries older than
 * two minutes. Finish, Cancel and Close remove entries and dispose their buffers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Cage.GuestClipboard;

internal static class BrowserPasteInput
{
    /// <summary>
    /// Keyed by the 32-character hex id that Start returns; Start refuses a new transfer once four
    /// are pending.
    /// </summary>
    static readonly Dictionary<string, Pending> Transfers = new(StringComparer.Ordinal);

    internal static async Task<JsonObject> Start(
        JsonObject input,
        JsonObject proof,
        JsonObject focus)
    {
        Expire();
        var tab = input["id"]?.GetValue<string>() ?? "";
        var length = input["length"]?.GetValue<int>() ?? 0;
        var mime = input["mime"]?.GetValue<string>() ?? "";
        // A zero length or an empty mime is accepted here, and Chunk then takes both from the
        // first chunk. The limit is 2 MiB for text and 20 MiB otherwise, so an empty mime gets the
        // larger bound.
        if (Transfers.Count >= 4 ||
            tab != proof["id"]?.GetValue<string>() ||
            length < 0 ||
            length > (mime == "text/plain" ? Protocol.TextLimit : Protocol.PngLimit) ||
            mime is not ("" or "text/plain" or "image/png")) throw new InvalidDataException("image_target_invalid");
        var revision = await (ClipboardAgent.Current ??
            throw new InvalidDataException("clipboard_unavailable")).Revision();
        var id = Guid.NewGuid().ToString("N");
        Transfers[id] = new(tab, proof["target"]!.GetValue<string>(),
            focus["focus"]!.GetValue<string>(), revision, length, DateTime.UtcNow,
            new MemoryStream(Math.Min(length, 65536))) { Mime = mime };
        return new JsonObject { ["transfer"] = id };
    }

    internal static JsonObject Chunk(JsonObject input)
    {
        var transfer = Get(input);
        var chunk = input["data"]?.GetValue<string>() ?? "";
        // The mime can only be set on sequence 0; after that, any mime a chunk sends must match
        // the stored one.
        if (transfer.Sequence == 0 && transfer.Mime == "")
            transfer.Mime = input["mime"]?.GetValue<string>() ?? "";
        if (transfer.Mime is not ("text/plain" or "image/png") ||
            input["mime"] is not null && input["mime"]!.GetValue<string>() != transfer.Mime)
            throw new InvalidDataException("image_chunk_invalid");
        var total = transfer.Mime == "text/plain" ? Protocol.TextLimit : Protocol.PngLimit;
        if (transfer.Length == 0 && transfer.Sequence == 0)
        {
            var declared = input["length"]?.GetValue<int>() ?? 0;
            if (declared < 1 || declared > total)
                throw new InvalidDataException("image_chunk_invalid");
            // The copy shares the same stream and carries over Sequence and Mime, so replacing the
            // dictionary entry keeps the buffered data.
            transfer = transfer with { Length = declared };
            Transfers[input["transfer"]!.GetValue<string>()] = transfer;
        }
        if (transfer.Length > total) throw new InvalidDataException("image_chunk_invalid");
        // 87384 base64 characters is the most that decodes to 65536 bytes: ceil(65536 / 3) = 21846
        // groups of four characters.
        if (chunk.Length > 87384 || chunk.Any(char.IsWhiteSpace)) throw new InvalidDataException("image_chunk_invalid");
        var bytes = Convert.FromBase64String(chunk);
        // The running total can never pass the declared length, so Finish only needs an equality
        // check.
        if (bytes.Length is < 1 or > 65536 || transfer.Bytes.Length + bytes.Length > transfer.Length)
            throw new InvalidDataException("image_chunk_invalid");
        transfer.Bytes.Write(bytes);
        transfer.Sequence++;
        // The client sends this value as the next sequence: the first chunk uses 0 and gets ack 1,
        // and the second chunk sends 1.
        return new JsonObject { ["ack"] = transfer.Sequence };
    }

    internal static async Task<JsonObject> Finish(
        JsonObject input,
        JsonObject proof,
        JsonObject focus,
        Func<Task<JsonObject>> paste)
    {
        var ticket = Get(input);
        // The entry is removed before validation, so any failure below ends the transfer, and the
        // using block disposes its buffer.
        Transfers.Remove(input["transfer"]!.GetValue<string>());
        using (ticket.Bytes)
        {
            if (ticket.Bytes.Length != ticket.Length ||
                ticket.Tab != proof["id"]?.GetValue<string>() ||
                ticket.Target != proof["target"]?.GetValue<string>() ||
                ticket.Focus != focus["focus"]?.GetValue<string>())
                throw new InvalidDataException("image_target_changed");
            var clipboard = ClipboardAgent.Current ?? throw new InvalidDataException("clipboard_unavailable");
            var bytes = ticket.Bytes.ToArray();
            JsonObject receipt;
            if (ticket.Mime == "text/plain")
                receipt = await clipboard.WriteBrowserText(ticket.Revision, Protocol.Utf8.GetString(bytes));
            else
            {
                Protocol.Png(bytes);
                receipt = await clipboard.WriteBrowserPng(ticket.Revision, bytes);
            }
            await clipboard.PreparePaste();
            var result = await paste();
            if (result["error"] is not null)
                throw new InvalidDataException("image_paste_failed");
            result["clipboard"] = receipt;
            return result;
        }
    }

    internal static void Cancel(string id)
    {
        if (Transfers.Remove(id, out var transfer)) transfer.Bytes.Dispose();
    }

    static Pending Get(JsonObject input)
    {
        Expire();
        // The sequence must equal the number of chunks accepted so far, and a change in the
        // agent's session epoch voids the ticket.
        if (input["transfer"]?.GetValue<string>() is not { } id ||
            !Transfers.TryGetValue(id, out var ticket) ||
            input["sequence"]?.GetValue<int>() != ticket.Sequence ||
            ticket.Epoch != ClipboardAgent.Current?.SessionEpoch) throw new InvalidDataException("image_transfer_changed");
        return ticket;
    }

    static void Expire()
    {
        // Iterates over a snapshot because Cancel removes entries from the dictionary.
        foreach (var (id, ticket) in Transfers.ToArray())
            if (DateTime.UtcNow - ticket.Created > TimeSpan.FromMinutes(2)) Cancel(id);
    }

    internal static void Close()
    {
        foreach (var transfer in Transfers.Values) transfer.Bytes.Dispose();
        Transfers.Clear();
    }

    private sealed record Pending(
        string Tab,
        string Target,
        string Focus,
        uint Revision,
        int Length,
        DateTime Created,
        MemoryStream Bytes)
    {
        internal int Sequence;
        internal string Mime = "";
        /// <summary>
        /// Captured at creation and compared in Get; it is 0 when no agent is current.
        /// </summary>
        internal readonly long Epoch = ClipboardAgent.Current?.SessionEpoch ?? 0;
    }
}
