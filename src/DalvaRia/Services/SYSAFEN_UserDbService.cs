/*
 * Defines two exceptions, one for a failed database connection and one for an unmigrated schema
 * that also carries the schema name, plus a scope that pairs a MySQL connection with its
 * transaction. Disposing the scope disposes the transaction first and then the connection.
 */
using System;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;

namespace DalvaRia.Services;

public sealed class BBT_DbConnectionFailedException : Exception
{
    public BBT_DbConnectionFailedException(string message, Exception? innerException = null) : base(message, innerException)
    {
    }
}

public sealed class BBT_SchemaNotMigratedException : Exception
{
    public string SchemaName { get; }

    public BBT_SchemaNotMigratedException(string schemaName, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        SchemaName = schemaName;
    }
}

public sealed class BBT_UserDbTransactionScope : IAsyncDisposable
{
    public MySqlConnection Connection { get; }
    public MySqlTransaction Transaction { get; }

    public BBT_UserDbTransactionScope(MySqlConnection connection, MySqlTransaction transaction)
    {
        // Null arguments are rejected here, so DisposeAsync can dispose both members without
        // checks.
        Connection = connection ?? throw new ArgumentNullException(nameof(connection));
        Transaction = transaction ?? throw new ArgumentNullException(nameof(transaction));
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            await Transaction.DisposeAsync();
        }
        finally
        {
            // In finally, so the connection is still disposed when transaction disposal throws.
            await Connection.DisposeAsync();
        }
    }
}
