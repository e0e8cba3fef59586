/*
 * Carries one command plus optional arguments; fields missing from the JSON keep these defaults,
 * with Files left null.
 */
namespace Mirara.UnrealBridge;

public sealed record BridgeRequest(
    string Command,
    string Root = "",
    string Project = "",
    string Server = "",
    string User = "",
    string Workspace = "",
    string[] Files = null,
    string Description = "",
    int Revision = 0,
    bool History = false,
    bool KeepCheckedOut = false);
