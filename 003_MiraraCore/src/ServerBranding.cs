namespace Mirara.Core;

/// <summary>A versioned server branding image in PNG form, and the server's name.</summary>
public record ServerBranding(int Version, byte[] Png, string Name = "");
