using System;

namespace Mirara.Core;

/// <summary>
/// Remote user account.
/// </summary>
public record Account(
	string Username,
	bool Admin,
	bool Disabled = false,
	string FullName = "",
	string Email = "",
	bool Licensed = true,
	string LicenseStatus = "Assigned"
)
{
	/// <summary>
	/// Only Admin decides the role, so a disabled or unlicensed admin still reports "Super".
	/// </summary>
	public string ServerRole =>
		Admin ? "Super" : "User";
}

/// <summary>
/// Remote repository.
/// </summary>
public record Repository(
	string Name,
	string Role,
	RepositoryMode Mode = RepositoryMode.Classic
);

/// <summary>
/// A stream repository is mapped whole; a classic one through depot mappings.
/// </summary>
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
public enum RepositoryMode { Classic, Stream }

/// <summary>
/// Remote client workspace.
/// </summary>
public record Workspace(
	string Name,
	string Repo,
	string Root = "",
	string Host = "",
	string Owner = "",
	bool? CanEdit = null,
	int Pending = 0,
	int Shelves = 0,
	bool Archived = false,
	string ArchiveId = ""
)
{
	/// <summary>
	/// Only Archived decides the state, and ArchiveId is not checked.
	/// </summary>
	public string State =>
		Archived ? "Archived" : "Active";
}

/// <summary>
/// Container for user, repositories, and workspaces
/// </summary>
public record Catalog(
	Account User,
	Repository[] Repositories,
	Workspace[] Workspaces
);

/// <summary>
/// NeedsSync is stored as given, not derived from Have and Head.
/// </summary>
public record RemoteFile(
	string Path,
	int Have,
	int Head,
	bool Deleted,
	bool NeedsSync,
	string PendingChange,
	string Action,
	long Size = 0,
	DateTimeOffset UpdatedAt = default
);
