// Stand-in helper shared by the stubs: runs parameterized SQL ($1, $2, ...) on CONFIG.SystemConnectionString.
using System;
using System.Collections.Generic;
using Npgsql;

namespace NASA.PROCNASA.GLOBAL
{
    internal static class CLS_StubDatabase
    {
        public static int ExecuteNonQuery(string sql, params object[] values)
        {
            return Run(sql, values, command => command.ExecuteNonQuery());
        }

        public static object ExecuteScalar(string sql, params object[] values)
        {
            return Run(sql, values, command => command.ExecuteScalar());
        }

        public static List<T> Query<T>(string sql, Func<NpgsqlDataReader, T> map, params object[] values)
        {
            return Run(sql, values, command =>
            {
                List<T> list = new List<T>();
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        list.Add(map(reader));
                    }
                }
                return list;
            });
        }

        // Unnamed parameters are sent positionally, matching $1, $2, ... in the SQL.
        public static T Run<T>(string sql, object[] values, Func<NpgsqlCommand, T> action)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(CONFIG.SystemConnectionString))
            using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
            {
                connection.Open();
                foreach (object value in values)
                {
                    command.Parameters.Add(new NpgsqlParameter { Value = value ?? DBNull.Value });
                }
                return action(command);
            }
        }
    }
}
