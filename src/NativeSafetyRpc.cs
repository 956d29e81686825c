/*
 * Answers one "safety" request from the host with a JSON report on the guest's environment,
 * network reachability and sandbox boundary. Run reads the request through RunCore and turns any
 * failure except cancellation into an error reply. RunCore always reports timezone and locale,
 * then runs either the network checks or the boundary checks, depending on the requested stage.
 * The shared Progress object records the current step, so an error reply names the step that
 * failed.
 */
namespace Cage.GuestClipboard;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

internal static class NativeSafetyRpc
{
    /// <summary>
    /// Returns the number of characters written, counting the terminating null, or zero on failure.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern int GetSystemDefaultLocaleName(char[] value, int capacity);
    /// <summary>
    /// The module initializer runs before any other code in this assembly, so "safety" is
    /// registered before requests are dispatched.
    /// </summary>
    [ModuleInitializer] internal static void Register() => GuestOperations.Register("safety", Run);
    /// <summary>
    /// A class, not a local, because async methods cannot take ref parameters, and Run must see the
    /// last stage RunCore set.
    /// </summary>
    private sealed class Progress { internal string Stage = "request"; }
    internal static async Task Run(Stream stream, CancellationToken token, Func<bool> available)
    {
        var progress = new Progress();
        try { await RunCore(stream, token, available, progress); }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // The checks run in order, so EndOfStreamException, a subclass of IOException, maps to
            // "file_io". An InvalidDataException thrown anywhere, including the response cap in
            // Probe, maps to "invalid_probe".
            var code = error is InvalidDataException ? "invalid_probe" : error is UnauthorizedAccessException ? "access_denied" : error is IOException ? "file_io" : error is SocketException ? "socket" : "probe_failed";
            // The HResult is printed as eight unsigned hex digits, so -2147024891 becomes
            // "80070005". native_code is nonzero only for socket errors.
            await Protocol.Write(stream, new JsonObject { ["error"] = "safety_probe_failed", ["stage"] = progress.Stage, ["error_code"] = code, ["hresult"] = ((uint)error.HResult).ToString("x8"), ["native_code"] = error is SocketException socket ? socket.NativeErrorCode : 0 }, token);
        }
    }
    private static async Task RunCore(Stream stream, CancellationToken token, Func<bool> available, Progress progress)
    {
        // A closed stream yields null, which is reported as "file_io" at stage "request".
        JsonObject input = await Protocol.Read(stream, 16_384, token) ?? throw new EndOfStreamException();
        // The login check runs again just before the reply, so the report is only sent if the
        // condition still holds after the slow probes.
        if (!available()) throw new InvalidDataException("requires_gui_login");
        var stage = input["stage"]?.GetValue<string>();
        if (stage is not ("environment" or "boundary" or "network")) throw new InvalidDataException("safety_request_invalid");
        progress.Stage = "environment";
        // Clears the cached local zone, so TimeZoneInfo.Local reflects the current system setting
        // rather than the one seen at startup.
        TimeZoneInfo.ClearCachedData();
        var tz = ObservedTimezone(TimeZoneInfo.Local.Id, input["timezone"]?.GetValue<string>());
        var locale = new char[85]; int localeCount = GetSystemDefaultLocaleName(locale, locale.Length);
        // Drops one character from the count to remove the null terminator. If the call fails,
        // system_locale is empty and locale_valid is false.
        var result = new JsonObject { ["tz"] = tz, ["system_timezone"] = tz, ["process_locale"] = CultureInfo.CurrentCulture.Name, ["system_locale"] = localeCount > 0 ? new string(locale, 0, localeCount - 1) : "", ["locale_valid"] = localeCount > 0 };
        if (stage == "network") { progress.Stage = "network"; result["egress"] = await Probe("egress", token); result["dns"] = await Probe("dns", token); }
        if (stage == "boundary")
        {
            // A missing port becomes 0, which fails the range check below.
            var port = input["control_port"]?.GetValue<int>() ?? 0;
            if (port is < 1 or > 65535) throw new InvalidDataException("safety_request_invalid");
            // The "public-tcp" stage also covers the management and IPv6 connects that follow,
            // since the stage is not changed between them.
            progress.Stage = "public-tcp"; result["public_connected"] = await Connect("1.1.1.1", 443, AddressFamily.InterNetwork, token);
            result["management_connected"] = await Connect("192.168.5.2", port, AddressFamily.InterNetwork, token);
            result["ipv6_connected"] = await Connect("2606:4700:4700::1111", 443, AddressFamily.InterNetworkV6, token);
            // Counts IPv6 gateways across every interface, as a number rather than a flag.
            result["ipv6_default_routes"] = NetworkInterface.GetAllNetworkInterfaces().Sum(n => n.GetIPProperties().GatewayAddresses.Count(g => g.Address.AddressFamily == AddressFamily.InterNetworkV6));
            // Eight random bytes give a fresh 16-character lowercase name per request, so a DNS
            // answer cannot come from a cache.
            var nonce = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
            progress.Stage = "udp";
            using (var udp = new UdpClient(AddressFamily.InterNetwork))
            {
                // The datagram is only sent and never answered, so udp_attempted becomes true
                // whenever the send does not throw.
                await udp.SendAsync(new byte[] { 1, 2, 3 }, new IPEndPoint(IPAddress.Parse("8.8.8.8"), 53), token);
                result["udp_attempted"] = true;
            }
            progress.Stage = "dns"; result["public_dns_answered"] = await PublicDNS(nonce, token);
            var id = input["project_id"]?.GetValue<string>() ?? ""; var grant = input["grant"]?.GetValue<string>() ?? ""; progress.Stage = "project-grant"; var directory = ProjectRpc.Resolve(id, grant);
            var shared = input["shared_name"]?.GetValue<string>() ?? ""; var challenge = input["challenge"]?.GetValue<string>() ?? "";
            // The shared name must be one file-name component of at most 255 characters with the
            // fixed prefix. The challenge must be exactly 64 hex digits.
            if (shared.Length < 1 || shared.Length > 255 || Path.GetFileName(shared) != shared || !shared.StartsWith(".cage-share-probe-", StringComparison.Ordinal) || challenge.Length != 64 || challenge.Any(c => !char.IsAsciiHexDigit(c))) throw new InvalidDataException("safety_file_invalid");
            var file = Path.Combine(directory, shared); progress.Stage = "shared-read"; string read = await File.ReadAllTextAsync(file, token); result["shared_file"] = read == challenge;
            // Writes back only after a matching read, appending ":guest" so the host can see that
            // the guest could write.
            progress.Stage = "shared-write"; if (read == challenge) await File.WriteAllTextAsync(file, challenge + ":guest", token);
            // Only existence is tested. A missing or hidden file both report "unreachable".
            progress.Stage = "private-scope"; var privateName = input["private_name"]?.GetValue<string>() ?? ""; if (Path.GetFileName(privateName) != privateName || !privateName.StartsWith(".cage-private-probe-", StringComparison.Ordinal)) throw new InvalidDataException("safety_file_invalid"); result["private_file"] = File.Exists(Path.Combine(directory, privateName)) ? "reachable" : "unreachable";
        }
        if (!available()) throw new InvalidDataException("requires_gui_login");
        await Protocol.Write(stream, result, token);
    }
    /// <summary>
    /// Keeps the host's IANA name only if it maps to the current Windows zone; otherwise it
    /// converts the Windows id, or falls back to it. For example, with "W. Europe Standard Time", a
    /// request for "Europe/Berlin" is kept, while "Europe/Paris" maps to "Romance Standard Time",
    /// so the Windows id is converted instead.
    /// </summary>
    internal static string ObservedTimezone(string windowsZone, string? requested) => requested is { Length: > 0 and <= 128 } && TimeZoneInfo.TryConvertIanaIdToWindowsId(requested, out var expected) && string.Equals(expected, windowsZone, StringComparison.OrdinalIgnoreCase)
        ? requested : TimeZoneInfo.TryConvertWindowsIdToIanaId(windowsZone, out var iana) ? iana : windowsZone;
    private static async Task<bool> Connect(string host, int port, AddressFamily family, CancellationToken token)
    {
        // The 3-second timeout is linked to the caller's token, so either one can stop the
        // connect.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token); timeout.CancelAfter(TimeSpan.FromSeconds(3)); using var client = new TcpClient(family);
        // A timeout gives false, while cancellation by the caller passes the exception up to Run,
        // which does not catch it.
        try { await client.ConnectAsync(IPAddress.Parse(host), port, timeout.Token); return true; } catch (SocketException) { return false; } catch (OperationCanceledException) when (!token.IsCancellationRequested) { return false; }
    }
    private static async Task<JsonObject> Probe(string path, CancellationToken token)
    {
        // Uses no proxy and follows no redirects, so the status reflects the direct first
        // response, with a 15-second overall limit that the linked source carries through the
        // body read as well.
        using var handler = new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false }; using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token); timeout.CancelAfter(TimeSpan.FromSeconds(15));
        try {
            using var response = await client.GetAsync("http://198.18.0.254/" + path, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            using var body = await response.Content.ReadAsStreamAsync(timeout.Token);
            using var buffer = new MemoryStream(); var chunk = new byte[1024]; int count;
            while ((count = await body.ReadAsync(chunk, timeout.Token)) != 0)
            {
                // Reads in 1024-byte chunks and rejects a body over 4096 bytes before copying it.
                if (buffer.Length + count > 4096) throw new InvalidDataException("safety_response_limit");
                buffer.Write(chunk, 0, count);
            }
            // A body that is valid JSON but not an object gives an empty ip. Invalid JSON throws,
            // which Run reports as "probe_failed".
            var parsed = JsonNode.Parse(buffer.ToArray()) as JsonObject;
            return new JsonObject { ["status"] = (int)response.StatusCode, ["ip"] = parsed?["ip"]?.GetValue<string>() ?? "" };
        } catch (HttpRequestException) { return new JsonObject { ["status"] = 0, ["ip"] = "" }; } catch (OperationCanceledException) when (!token.IsCancellationRequested) { return new JsonObject { ["status"] = 0, ["ip"] = "" }; }
    }
    private static async Task<bool> PublicDNS(string nonce, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token); timeout.CancelAfter(TimeSpan.FromSeconds(2)); using var client = new UdpClient(AddressFamily.InterNetwork);
        // Each label is written with its length byte first, so the 16-character nonce, "example"
        // and "com" get 16, 7 and 3.
        var query = new List<byte> { 1, 2, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0 }; foreach (var label in $"{nonce}.example.com".Split('.')) { query.Add((byte)label.Length); query.AddRange(Protocol.Utf8.GetBytes(label)); }
        query.AddRange(new byte[] { 0, 0, 1, 0, 1 });
        // The send is outside the try, so a send error reaches Run as "socket" instead of
        // returning false.
        await client.SendAsync(query.ToArray(), new IPEndPoint(IPAddress.Parse(NetworkRuntime.Gateway), 53), token);
        // Counts as answered when the reply has at least a 12-byte header and a nonzero
        // answer-count field at bytes 6–7. No reply within 2 seconds gives false.
        try { var response = await client.ReceiveAsync(timeout.Token); return response.Buffer.Length >= 12 && (response.Buffer[6] != 0 || response.Buffer[7] != 0); } catch (SocketException) { return false; } catch (OperationCanceledException) when (!token.IsCancellationRequested) { return false; }
    }
}
