/*
 * Immutable audit entry recording who did what, when, and to which target.
 */
using System;

namespace Mirara.Core;

public sealed record AuditEvent(
    string Id,
    DateTimeOffset CreatedAt,
    string Actor,
    string Action,
    string Target,
    string Detail);
