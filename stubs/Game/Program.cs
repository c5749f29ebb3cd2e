// Stand-in for the tower simulator game's telemetry server, which only the running game has.
// It listens where Ts3TelemetryClient connects (127.0.0.1:12020) and answers
// CMD_REQUEST_STATUS, CMD_REQUEST_AIRPORT, CMD_REQUEST_AIRPLANES and CMD_REQUEST_STRIPS with one
// line {"cmd":...,"value":"<payload JSON as a string>"} each, from a scenario file:
// {"status":{...}, "roads":[...], "frames":[{"planes":[...], "strips":[...]}, ...]}.
// Each STRIPS request moves on to the next frame; the last frame then stays.
// Start: dotnet run --project stubs/Game -- stubs/Game/scenario.json
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

var scenario = JsonNode.Parse(File.ReadAllText(args.Length > 0 ? args[0] : "scenario.json"))!;
var frames = scenario["frames"]!.AsArray();
var frame = 0;
var listener = new TcpListener(IPAddress.Loopback, 12020);
listener.Start();
Console.WriteLine("Listening on 127.0.0.1:12020");

while (true)
{
    using var tcp = await listener.AcceptTcpClientAsync();
    Console.WriteLine("Client connected");
    var stream = tcp.GetStream();
    // The client's first line starts with a UTF-8 byte-order mark; the reader drops it.
    using var reader = new StreamReader(stream, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true);
    using var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
    try
    {
        while (await reader.ReadLineAsync() is { } line)
        {
            var cmd = JsonNode.Parse(line.TrimStart('\uFEFF'))?["cmd"]?.GetValue<string>();
            JsonNode? payload = cmd switch
            {
                "CMD_REQUEST_STATUS" => scenario["status"],
                "CMD_REQUEST_AIRPORT" => new JsonObject { ["roads"] = scenario["roads"]?.DeepClone() },
                "CMD_REQUEST_AIRPLANES" => new JsonObject { ["planes"] = frames[frame]?["planes"]?.DeepClone() },
                "CMD_REQUEST_STRIPS" => new JsonObject { ["strips"] = frames[frame]?["strips"]?.DeepClone() },
                _ => null,
            };
            if (payload is null) continue;
            await writer.WriteLineAsync(new JsonObject { ["cmd"] = cmd, ["value"] = payload.ToJsonString() }.ToJsonString());
            if (cmd == "CMD_REQUEST_STRIPS" && frame < frames.Count - 1)
                Console.WriteLine($"Frame {++frame}");
        }
    }
    catch (IOException) { }
    Console.WriteLine("Client disconnected");
}
