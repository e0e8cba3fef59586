/*
 * Serves newline-delimited JSON requests from standard input through one shared BridgeSession,
 * writing one JSON reply line per request until input ends.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Mirara.UnrealBridge;

internal class Program
{
    private static async Task Main(string[] args)
    {
        // Without a byte-order mark, no stray bytes precede the first JSON reply.
        Console.InputEncoding = new UTF8Encoding(false);
        Console.OutputEncoding = new UTF8Encoding(false);
        await using var session = new BridgeSession();
        while (true)
        {
            var line = await Console.In.ReadLineAsync();
            if (line == null)
            {
                break;
            }

            object response;
            try
            {
                // Oversized lines are refused unparsed, yet still get an error reply.
                if (line.Length > 4194304)
                {
                    throw new IOException("Request is too large.");
                }

                var request = JsonSerializer.Deserialize<BridgeRequest>(line, BridgeSession.Json) ??
                              throw new IOException("Missing request.");
                var result = await session.Execute(request);
                response = new { ok = true, result };
            }
            catch (Exception ex)
            {
                // Parse failures get a fixed message; other exceptions return their own message.
                response = new { ok = false, error = ex is JsonException ? "Invalid request." : ex.Message };
            }

            await Console.Out.WriteLineAsync(JsonSerializer.Serialize(response, BridgeSession.Json));
            // Flushing sends each reply before the next request is read.
            await Console.Out.FlushAsync();
        }
    }
}
