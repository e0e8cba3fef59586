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
        // No byte-order mark, so the first reply line is plain JSON.
        Console.InputEncoding = new UTF8Encoding(false);
        Console.OutputEncoding = new UTF8Encoding(false);
        await using var session = new BridgeSession();
        while (true)
        {
            var Line = await Console.In.ReadLineAsync();
            // End of input ends the loop and disposes the session.
            if (Line == null)
            {
                break;
            }

            object Response;
            try
            {
                if (Line.Length > 4194304)
                {
                    throw new IOException("Request is too large.");
                }

                var Request = JsonSerializer.Deserialize<BridgeRequest>(Line, BridgeSession.Json) ??
                              throw new IOException("Missing request.");
                var Result = await session.Execute(Request);
                Response = new { ok = true, result = Result };
            }
            catch (Exception ex)
            {
                // Every failure still yields exactly one reply line; parse errors get a fixed
                // message.
                Response = new { ok = false, error = ex is JsonException ? "Invalid request." : ex.Message };
            }

            await Console.Out.WriteLineAsync(JsonSerializer.Serialize(Response, BridgeSession.Json));
            await Console.Out.FlushAsync();
        }
    }
}
