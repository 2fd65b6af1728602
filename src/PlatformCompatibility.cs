// Compatibility members for .NET 5+ APIs that net48 lacks and Polyfill does not cover.
using System.Data;
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal;
using Microsoft.EntityFrameworkCore.Storage;

namespace ImageSystem;

/// <summary>
/// Mono's mscorlib holds a ValueTask&lt;T&gt; beside the one in System.Threading.Tasks.Extensions, so EF Core 3.1's
/// netstandard2.0 shims for DbConnection/DbTransaction async members fail to initialize under Mono
/// (mono/mono#20996). These services run those steps synchronously, as Microsoft.Data.Sqlite does anyway.
/// </summary>
internal static class SqliteAsyncCompatibility
{
    public static DbContextOptionsBuilder<TContext> UseSynchronousSqliteConnectionSteps<TContext>(
        this DbContextOptionsBuilder<TContext> builder) where TContext : DbContext =>
        builder.ReplaceService<ISqliteRelationalConnection, SynchronousSqliteRelationalConnection>()
            .ReplaceService<IRelationalTransactionFactory, SynchronousRelationalTransactionFactory>();
}

internal sealed class SynchronousSqliteRelationalConnection : SqliteRelationalConnection
{
    public SynchronousSqliteRelationalConnection(
        RelationalConnectionDependencies dependencies,
        IRawSqlCommandBuilder rawSqlCommandBuilder)
        : base(dependencies, rawSqlCommandBuilder)
    {
    }

    public override Task<bool> CloseAsync() => Task.FromResult(Close());

    public override Task<IDbContextTransaction> BeginTransactionAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(BeginTransaction());

    public override Task<IDbContextTransaction> BeginTransactionAsync(
        IsolationLevel isolationLevel, CancellationToken cancellationToken = default) =>
        Task.FromResult(BeginTransaction(isolationLevel));

    public override ValueTask DisposeAsync()
    {
        Dispose();
        return default;
    }
}

internal sealed class SynchronousRelationalTransactionFactory : RelationalTransactionFactory
{
    public SynchronousRelationalTransactionFactory(RelationalTransactionFactoryDependencies dependencies)
        : base(dependencies)
    {
    }

    public override RelationalTransaction Create(
        IRelationalConnection connection,
        DbTransaction transaction,
        Guid transactionId,
        IDiagnosticsLogger<DbLoggerCategory.Database.Transaction> logger,
        bool transactionOwned) =>
        new SynchronousRelationalTransaction(connection, transaction, transactionId, logger, transactionOwned);
}

internal sealed class SynchronousRelationalTransaction : RelationalTransaction
{
    public SynchronousRelationalTransaction(
        IRelationalConnection connection,
        DbTransaction transaction,
        Guid transactionId,
        IDiagnosticsLogger<DbLoggerCategory.Database.Transaction> logger,
        bool transactionOwned)
        : base(connection, transaction, transactionId, logger, transactionOwned)
    {
    }

    public override Task CommitAsync(CancellationToken cancellationToken = default)
    {
        Commit();
        return Task.CompletedTask;
    }

    public override Task RollbackAsync(CancellationToken cancellationToken = default)
    {
        Rollback();
        return Task.CompletedTask;
    }

    public override ValueTask DisposeAsync()
    {
        Dispose();
        return default;
    }
}
