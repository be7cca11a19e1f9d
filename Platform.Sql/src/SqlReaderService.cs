/*
 * Runs SQL text against SQL Server and returns every column value as a string. ExecuteQuery and
 * ExecuteQueryAsync do the work: on each attempt they open a new connection and transaction, read
 * all result sets into nested lists, commit, and retry on deadlock. ExecuteReader and
 * ExecuteReaderAsync build on them and keep only the first result set that had rows, turning each
 * row into a NameValueCollection.
 */
using System.Collections.Specialized;
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace Platform.Sql;

public class SqlReaderService
{
    /// <summary>
    /// Every call opens its own SqlConnection from this string, so calls share no connection.
    /// </summary>
    protected readonly string ConnectionString;

    public SqlReaderService(string connectionString)
    {
        ConnectionString = connectionString;
    }

    /// <summary>
    /// Because ExecuteQuery skips result sets without rows, this returns the first non-empty set.
    /// For a batch whose first SELECT returns nothing and whose second returns three rows, the
    /// three rows come back. If no set has rows, the list is empty.
    /// </summary>
    public List<NameValueCollection> ExecuteReader(string sql)
    {
        var data = ExecuteQuery(sql).FirstOrDefault();
        if (data == null)
        {
            return new List<NameValueCollection>();
        }

        return data.Select
        (
            r =>
            {
                var nv = new NameValueCollection();
                // The indexer setter replaces an existing key, so when two columns share a name
                // (two Id columns from a join) only the later value survives.
                r.ForEach(f => nv[f.Key] = f.Value);
                return nv;
            }
        ).ToList();
    }

    public async Task<List<NameValueCollection>> ExecuteReaderAsync(string sql, CancellationToken token = default)
    {
        var data = (await ExecuteQueryAsync(sql, token)).FirstOrDefault();
        if (data == null)
        {
            return new List<NameValueCollection>();
        }

        return data.Select
        (
            r =>
            {
                var nv = new NameValueCollection();
                r.ForEach(f => nv[f.Key] = f.Value);
                return nv;
            }
        ).ToList();
    }

    /// <summary>
    /// The result nests as result set, then row, then (column name, value) pairs in column order.
    /// On error 1205 the whole batch is rerun after 500 ms. The retry counter runs from 0 to 8 with
    /// a sleep each time, and a failure at 9 is rethrown, so there are at most ten attempts. Other
    /// exceptions propagate at once.
    /// </summary>
    public List<List<List<KeyValuePair<string, string>>>> ExecuteQuery(string sql)
    {
        var retry = 0;
        while (true)
        {
            try
            {
                // This is created inside the try, so a retried attempt starts empty and rows from
                // the failed attempt are dropped.
                var dataset = new List<List<List<KeyValuePair<string, string>>>>();
                using (var connection = new SqlConnection(ConnectionString))
                {
                    connection.Open();
                    using (var transaction = connection.BeginTransaction())
                    {
                        using (var cmd = connection.CreateCommand())
                        {
                            cmd.Connection = connection;
                            // SqlClient rejects a command on a connection with a pending local
                            // transaction unless Transaction is set.
                            cmd.Transaction = transaction;
                            cmd.CommandType = CommandType.Text;
                            // CommandTimeout is measured in seconds.
                            cmd.CommandTimeout = 120000;
                            cmd.CommandText = sql;
                            using (var reader = cmd.ExecuteReader())
                            {
                                do
                                {
                                    // Result sets with no rows are not added, so dataset indices
                                    // need not match statement order.
                                    if (reader.HasRows)
                                    {
                                        var table = new List<List<KeyValuePair<string, string>>>();
                                        dataset.Add(table);

                                        while (reader.Read())
                                        {
                                            var values = new List<KeyValuePair<string, string>>();
                                            for (var i = 0; i < reader.FieldCount; i++)
                                            {
                                                // Interpolation turns DBNull into an empty string,
                                                // so NULL and '' look the same. Numbers and dates
                                                // are formatted with the current culture.
                                                values.Add(new KeyValuePair<string, string>(reader.GetName(i), $"{reader.GetValue(i)}"));
                                            }

                                            table.Add(values);
                                        }
                                    }
                                } while (reader.NextResult());

                                reader.Close();
                            }
                        }

                        // If any earlier step throws, disposing the uncommitted transaction rolls
                        // it back.
                        transaction.Commit();

                        connection.Close();
                    }

                    return dataset;
                }
            }
            catch (SqlException e) when (e.Number == SqlRetryOptions.DeadlockDetected)
            {
                if (retry == 9)
                {
                    throw;
                }

                Thread.Sleep(500);
            }

            retry++;
        }
    }

    /// <summary>
    /// This works like ExecuteQuery, with the same shape and retry limit, except that the isolation
    /// level is explicitly ReadCommitted.
    /// </summary>
    public async Task<List<List<List<KeyValuePair<string, string>>>>> ExecuteQueryAsync(string sql, CancellationToken token = default)
    {
        var retry = 0;
        while (true)
        {
            try
            {
                var dataset = new List<List<List<KeyValuePair<string, string>>>>();
                using (var connection = new SqlConnection(ConnectionString))
                {
                    await connection.OpenAsync(token);
                    using (var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
                    {
                        using (var cmd = connection.CreateCommand())
                        {
                            cmd.Connection = connection;
                            cmd.Transaction = transaction;
                            cmd.CommandType = CommandType.Text;
                            cmd.CommandTimeout = 120000;
                            cmd.CommandText = sql;
                            using (var reader = await cmd.ExecuteReaderAsync(token))
                            {
                                do
                                {
                                    if (reader.HasRows)
                                    {
                                        var table = new List<List<KeyValuePair<string, string>>>();
                                        dataset.Add(table);

                                        while (await reader.ReadAsync(token))
                                        {
                                            var values = new List<KeyValuePair<string, string>>();
                                            for (var i = 0; i < reader.FieldCount; i++)
                                            {
                                                values.Add(new KeyValuePair<string, string>(reader.GetName(i), $"{reader.GetValue(i)}"));
                                            }

                                            table.Add(values);
                                        }
                                    }
                                } while (await reader.NextResultAsync(token));

                                reader.Close();
                            }
                        }

                        transaction.Commit();

                        connection.Close();
                    }

                    return dataset;
                }
            }
            catch (SqlException e) when (e.Number == SqlRetryOptions.DeadlockDetected)
            {
                if (retry == 9)
                {
                    throw;
                }

                // If the token is cancelled during this wait, the loop ends with an
                // OperationCanceledException rather than making another attempt.
                await Task.Delay(500, token);
            }

            retry++;
        }
    }
}
