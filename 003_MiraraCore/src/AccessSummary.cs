/*
 * Builds one effective-permission row per repository for a single account. Disabled and
 * administrator accounts return fixed rows before any grants are read. Otherwise direct grants and
 * the grants of matching groups are merged, and the highest-ranked role wins.
 */
using System.Linq;

namespace Mirara.Core;

public sealed record EffectivePermission(string Repo, string Role, string Sources);

public static class AccessSummary
{
    public static EffectivePermission[] ForUser(Administration admin, Account user) =>
        admin.Repositories.Select(repo =>
        {
            // The disabled check comes first, so a disabled administrator is reported as disabled.
            if (user.Disabled) return new EffectivePermission(repo.Name, "disabled", "Account disabled");
            if (user.Admin) return new EffectivePermission(repo.Name, "admin", "Server administrator");
            var sources = admin.Permissions.Where(g => g.User == user.Username && g.Repo == repo.Name)
                .Select(g => (role: g.Role, text: "Direct: " + g.Role))
                .Concat((admin.Groups ?? []).Where(g => (g.AllUsers || g.Members.Contains(user.Username)) && g.Grants.ContainsKey(repo.Name))
                    .Select(g => (role: g.Grants[repo.Name], text: $"Group {g.Name}: {g.Grants[repo.Name]}")))
                .ToArray();
            // Ranks are maintainer 3, writer 2, reader 1 and any other role 0, so a direct reader
            // plus a group writer yields writer. With no sources the role is none. Because ties
            // keep their order, a direct grant wins over a group grant.
            var role = sources.OrderByDescending(g => g.role switch { "maintainer" => 3, "writer" => 2, "reader" => 1, _ => 0 }).Select(g => g.role).FirstOrDefault() ?? "none";
            return new EffectivePermission(repo.Name, role, string.Join("; ", sources.Select(g => g.text)));
        }).ToArray();
}
