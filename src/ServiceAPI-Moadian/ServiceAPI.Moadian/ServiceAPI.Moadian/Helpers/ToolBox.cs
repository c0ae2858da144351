/*
 * Runs SQL text against the database named by a shared static connection string, opening a new
 * connection for each call. It offers an async query that maps rows to a type and a synchronous
 * command that returns nothing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;

namespace ServiceAPI.Moadian.Helpers
{
    public static class ToolBox
    {
        /// <summary>
        /// Shared by every call; until it is set, opening a connection throws
        /// InvalidOperationException.
        /// </summary>
        public static string ConnectionString { get; set; }

        public static async Task<List<T>> RunTask<T>(string query)
        {
            using (var connection = new SqlConnection(ConnectionString))
            {
                // Dapper opens the closed connection for the query, and ToList buffers all rows
                // before the using block disposes the connection.
                return (await connection.QueryAsync<T>(query)).ToList();
            }
        }

        public static void RunTaskExecuteNonQuery(string script)
        {
            using (var connection = new SqlConnection(ConnectionString))
            {
                // The affected-row count that Execute returns is discarded.
                connection.Execute(script);
            }
        }
    }
}
