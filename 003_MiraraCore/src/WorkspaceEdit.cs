/*
 * Declares immutable records that carry workspace edit data: file targets, reconcile actions with
 * reasons, revert backups, diff lines with nullable line numbers, and checkout eligibility
 * reviews.
 */
using System.Net.Http.Json;
using System.Text.Json;
namespace Mirara.Core;
public record WorkspaceFileTarget(string Repo, string Path);
public record ReconcileItem(string Path, string Action, string Reason, LocalFile File);
public record RevertResult(string Path, string Backup);
public record DiffLine(string Kind, int? BeforeLine, int? AfterLine, string Text);
public record CheckoutSkip(string Path, string Reason);
public record CheckoutReview(string[] Eligible, CheckoutSkip[] Skipped);
