/*
 * Shelved files keyed by string, with owner, description and repository; ChangeId defaults empty.
 */
namespace Mirara.Core;

public record Shelf(
	string Id,
	string Workspace,
	string Repo,
	string User,
	string Description,
	Dictionary<string, ChangeFile> Files,
	DateTimeOffset CreatedAt,
	string ChangeId = ""
);
