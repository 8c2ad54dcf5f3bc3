/*
 * Holds one request's parameters, such as identifiers, action, target items, paging, query,
 * sorting and an active flag, in a positional record.
 */
using System.Collections.Generic;

namespace CaltaVia;

/// <summary>
/// Record equality compares ItemIds by reference, so two requests whose lists hold the same strings
/// in separate instances are not equal.
/// </summary>
internal sealed record ScanDocumentsRequest(
    string RequestId,
    string Action,
    string? AccountUsername,
    string? DirectoryId,
    string? ItemId,
    IReadOnlyList<string>? ItemIds,
    string? Name,
    string? RecipientUsername,
    string? RecipientType,
    string? AssistantOwnerUsername,
    string? ClientRequestId,
    string? Cursor,
    int PageSize,
    string? Query,
    string? SortKey,
    string? SortDirection,
    bool Active);
