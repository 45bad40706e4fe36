/*
 * Wraps Npgsql so that each call opens a fresh connection, binds the named parameters, runs one
 * command and disposes of both before returning. The three public methods differ only in what they
 * do with the command. Parameters arrive as name/value tuples.
 */
using NASA.PROCNASA.GLOBAL;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;

namespace CFDI.Draberex.Core.DataAccessLayer
{
    /// <summary>
    /// Runs parameterized SQL on the module's PostgreSQL database. A blank connection string means
    /// the system connection string.
    /// </summary>
    internal class CLS_Database_DAL
    {
        private readonly string ConnectionString;

        public CLS_Database_DAL(string connectionString)
        {
            ConnectionString = string.IsNullOrWhiteSpace(connectionString) ? CONFIG.SystemConnectionString : connectionString;
        }

        public int ExecuteNonQuery(string sql, params (string Name, object Value)[] parameters)
        {
            return Execute(sql, parameters, command => command.ExecuteNonQuery());
        }

        public object ExecuteScalar(string sql, params (string Name, object Value)[] parameters)
        {
            return Execute(sql, parameters, command => command.ExecuteScalar());
        }

        public List<T> ExecuteList<T>(string sql, Func<IDataRecord, T> map, params (string Name, object Value)[] parameters)
        {
            // The whole result is read into the list before the connection is disposed, so callers
            // never hold an open reader. map must copy values out of the record rather than keep
            // it.
            return Execute(sql, parameters, command =>
            {
                var list = new List<T>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        list.Add(map(reader));
                }
                return list;
            });
        }

        private T Execute<T>(string sql, (string Name, object Value)[] parameters, Func<NpgsqlCommand, T> action)
        {
            using (var connection = new NpgsqlConnection(ConnectionString))
            using (var command = new NpgsqlCommand(sql, connection))
            {
                // A null value is sent as DBNull, so it becomes SQL NULL. AddWithValue infers the
                // PostgreSQL type from the CLR value.
                foreach (var parameter in parameters)
                    command.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);
                // The connection is opened only after the parameters are bound, so it stays closed
                // if binding throws.
                connection.Open();
                // action runs while the connection is open. The using blocks close the connection
                // and the command after the result is returned, even when an exception is thrown.
                return action(command);
            }
        }
    }
}
