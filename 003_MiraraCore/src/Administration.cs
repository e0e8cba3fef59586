/*
 * Snapshot of server administration state. AccessSummary treats a missing Groups array as empty.
 */
namespace Mirara.Core;

public sealed record Administration(
    Account[] Users,
    AdminRepository[] Repositories,
    RoleGrant[] Permissions,
    string Storage,
    AdminGroup[]? Groups,
    AdminSession[]? Sessions,
    AdminWorkspace[]? Workspaces,
    FileLock[]? Locks,
    AuditEvent[]? Audit);
