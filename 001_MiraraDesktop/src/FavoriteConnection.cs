/*
 * Immutable record pairing a display name with a server and user.
 */
using System.Text.Json;

namespace Mirara.Desktop;

public record FavoriteConnection(string Name, string Server, string User);
