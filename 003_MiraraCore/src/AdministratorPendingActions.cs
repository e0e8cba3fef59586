/*
 * Asks the server to revert a changelist's pending files as administrator, sending the given locks
 * keyed by path as conflicts allowed to proceed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace Mirara.Core;

public static class AdministratorPendingActions
{
    public static Task RevertServerPending(this Api api, string change, ChangeFile[] files, IEnumerable<FileLock> locks) =>
        api.Command(HttpMethod.Post, $"v1/changelists/{Uri.EscapeDataString(change)}/admin-revert",
            new { files, allow_conflict = locks.ToDictionary(l => l.Path, l => new { repo = l.Repo, path = l.Path, user = l.User, workspace = l.Workspace, created_at = l.CreatedAt }) });
}
