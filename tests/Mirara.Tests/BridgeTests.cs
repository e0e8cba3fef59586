using System.Diagnostics;

namespace Mirara.Tests;

/// <summary>The Unreal bridge as Unreal runs it: one JSON request a line on stdin, one reply a line.</summary>
public class BridgeTests
{
    [Fact]
    public async Task BridgeAnswersEachLineAndEndsWithItsInput()
    {
        using var bridge = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Mirara.UnrealBridge.dll"))
        { RedirectStandardInput = true, RedirectStandardOutput = true })!;
        await bridge.StandardInput.WriteLineAsync("{not json");
        await bridge.StandardInput.WriteLineAsync("{\"command\":\"status\"}");
        bridge.StandardInput.Close();
        Assert.Equal("{\"ok\":false,\"error\":\"Invalid request.\"}", await bridge.StandardOutput.ReadLineAsync());
        Assert.Equal("{\"ok\":false,\"error\":\"Connect to Mirara first.\"}", await bridge.StandardOutput.ReadLineAsync());
        await bridge.WaitForExitAsync();
        Assert.Equal(0, bridge.ExitCode);
    }
}
