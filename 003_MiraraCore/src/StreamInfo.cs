namespace Mirara.Core;

using System.Text.Json;

/// <summary>A named versioning scope within a project. `mainline` is seeded but otherwise ordinary.</summary>
public record StreamInfo(
    string Name,
    string Parent,
    string Type,
    string Description,
    bool Locked,
    int Version);
