namespace Mirara.Core;

/// <summary>A versioned server branding image in PNG form.</summary>
public record ServerBranding(int Version, byte[] Png);
