namespace Harbor.Agent.Sdk;

/// <summary>
/// Result of PgSandbox.pg.run — what came back from the sidecar's
/// psycopg cursor.execute().
/// </summary>
/// <param name="Columns">Column names in cursor order. Empty for
/// non-SELECT statements (INSERT/UPDATE/etc.).</param>
/// <param name="Rows">Result rows. Each row is a list of string
/// values (psycopg stringifies via row_factory=str).</param>
/// <param name="RowsAffected">Connection-level rowcount, populated
/// for any query — INSERT/UPDATE/DELETE report affected rows,
/// SELECT reports the returned-row count.</param>
/// <param name="Truncated">True when row count exceeded
/// <c>pg.maxRows</c> on the server side and the sidecar dropped
/// extra rows before returning. Agent SHOULD surface this and
/// increase max_rows (or use a tighter WHERE) if needed.</param>
/// <param name="OriginalRowCount">When <paramref name="Truncated"/>
/// is true, the original row count BEFORE truncation; otherwise
/// equals Rows.Count.</param>
/// <param name="RenderedText">Human-rendered query output, the
/// same string a psql terminal would print: aligned table for
/// SELECT, "INSERT 0 5" / "DELETE 12" / "UPDATE 3" for DML, plus
/// "(N rows)" footer and a "[truncated — returned N of M rows]"
/// notice when truncation applied. Agents drop this straight into
/// chat without reconstructing the format.</param>
public sealed record PgResult(
    IReadOnlyList<string> Columns,
    IReadOnlyList<IReadOnlyList<string>> Rows,
    long RowsAffected,
    bool Truncated,
    long OriginalRowCount,
    string RenderedText);
