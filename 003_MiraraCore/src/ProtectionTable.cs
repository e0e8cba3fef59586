/*
 * Immutable pairing of a rule array with a version string.
 */
using System.Text.Json;

namespace Mirara.Core;

public record ProtectionTable(ProtectionRule[] Rules, string Version);
