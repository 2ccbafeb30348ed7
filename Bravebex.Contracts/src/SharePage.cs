/*
 * Paged result record; Items is a mutable List, so record equality compares it by reference only.
 */
using System.Collections.Generic;


namespace Bravebex.Contracts;


public record SharePage(int Page, int PageSize,
    int Total, List<ShareSummary> Items);
