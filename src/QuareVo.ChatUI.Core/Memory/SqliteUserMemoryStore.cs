/*
 * Keeps user facts in a single SQLite table in the file named by AppPaths.MemoryDbFile. Every
 * operation first awaits EnsureInitializedAsync, which creates the table once per instance, and
 * then opens its own connection and runs one Dapper command. UserFact is the row shape Dapper
 * fills from the selected columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using QuareVo.ChatUI.Core.Configuration;
using Microsoft.Data.Sqlite;

namespace QuareVo.ChatUI.Core.Memory;

/// <summary>
/// Property names match the column names in the SELECT statements, which is how Dapper maps each
/// row onto them.
/// </summary>
public sealed class UserFact
{
    public long Id { get; init; }
    public string Content { get; init; } = string.Empty;
    public string? Category { get; init; }
    public DateTime CreatedUtc { get; init; }
}

/// <summary>
/// SQLite-backed durable memory for user facts, kept in the <c>UserFacts</c> table.
/// </summary>
public sealed class SqliteUserMemoryStore : IUserMemoryStore
{
    private readonly string _connectionString;
    /// <summary>
    /// Set only after the CREATE TABLE succeeds, so a failed or cancelled setup is tried again on
    /// the next call.
    /// </summary>
    private bool _initialized;
    private readonly SemaphoreSlim _initGate = new(1, 1);

    public SqliteUserMemoryStore()
    {
        AppPaths.EnsureRoot();
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = AppPaths.MemoryDbFile
        }.ToString();
    }

    public async Task<long> AddFactAsync(string content, string? category, CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken);

        await using var conn = new SqliteConnection(_connectionString);
        // The insert and last_insert_rowid() run in one command on the same connection, so the
        // returned value is the id of this new row.
        return await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "INSERT INTO UserFacts (Content, Category, CreatedUtc) VALUES (@content, @category, @createdUtc); SELECT last_insert_rowid();",
            new
            {
                content,
                category,
                createdUtc = DateTime.UtcNow
            },
            cancellationToken: cancellationToken));
    }

    public async Task<IReadOnlyList<UserFact>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        // datetime() parses the stored text so ordering is by time, newest first.
        return await QueryAsync(
            "SELECT Id, Content, Category, CreatedUtc FROM UserFacts ORDER BY datetime(CreatedUtc) DESC",
            null,
            cancellationToken);
    }

    public async Task<IReadOnlyList<UserFact>> SearchAsync(string? query, CancellationToken cancellationToken = default)
    {
        // Null, empty or whitespace-only queries fall back to returning every fact.
        if (string.IsNullOrWhiteSpace(query))
            return await GetAllAsync(cancellationToken);

        // The trimmed query is wrapped in % so it matches anywhere; for example "  dark " becomes
        // "%dark%", matched against both Content and Category.
        var like = $"%{query.Trim()}%";
        return await QueryAsync(
            "SELECT Id, Content, Category, CreatedUtc FROM UserFacts WHERE Content LIKE @like OR Category LIKE @like ORDER BY datetime(CreatedUtc) DESC",
            new { like },
            cancellationToken);
    }

    public async Task<bool> DeleteFactAsync(long id, CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken);

        await using var conn = new SqliteConnection(_connectionString);
        var rows = await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM UserFacts WHERE Id = @id",
            new { id },
            cancellationToken: cancellationToken));
        // Zero rows affected means no fact had that id, and the caller gets false.
        return rows > 0;
    }

    public async Task<int> ClearAllAsync(CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken);

        await using var conn = new SqliteConnection(_connectionString);
        // Returns the number of rows deleted, which is zero on an empty table.
        return await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM UserFacts",
            cancellationToken: cancellationToken));
    }

    private async Task<IReadOnlyList<UserFact>> QueryAsync(string sql, object? param, CancellationToken cancellationToken)
    {
        await EnsureInitializedAsync(cancellationToken);

        await using var conn = new SqliteConnection(_connectionString);
        var rows = await conn.QueryAsync<UserFact>(new CommandDefinition(
            sql,
            param,
            cancellationToken: cancellationToken));
        return rows.ToList();
    }

    private async Task EnsureInitializedAsync(CancellationToken cancellationToken)
    {
        // Fast path that skips the semaphore once the table is known to exist.
        if (_initialized)
            return;

        await _initGate.WaitAsync(cancellationToken);
        try
        {
            // Checked again inside the gate because another caller may have finished setup while
            // this one waited.
            if (_initialized)
                return;

            await using var conn = new SqliteConnection(_connectionString);
            await conn.ExecuteAsync(new CommandDefinition(
                @"CREATE TABLE IF NOT EXISTS UserFacts (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Content TEXT NOT NULL,
    Category TEXT NULL,
    CreatedUtc TEXT NOT NULL
);",
                cancellationToken: cancellationToken));

            _initialized = true;
        }
        finally
        {
            // Released in finally so a failed or cancelled setup doesn't leave later callers
            // blocked.
            _initGate.Release();
        }
    }
}
