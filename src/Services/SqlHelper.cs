using Microsoft.Data.SqlClient;
using Newtonsoft.Json.Linq;

namespace NorreRio.Services
{
    /// <summary>
    /// Runs T-SQL on the local SQL Server database (CommonData.DatabaseName on the LocalServer
    /// setting, Windows sign-in).
    /// </summary>
    public static class SqlHelper
    {
        private static string ConnectionString => new SqlConnectionStringBuilder
        {
            DataSource = CommonData.Settings.LocalServer ?? "",
            InitialCatalog = CommonData.DatabaseName ?? "",
            IntegratedSecurity = true,
            TrustServerCertificate = true
        }.ConnectionString;

        /// <summary>
        /// Maps each row to T by column name (alias) through Newtonsoft: exact name first, then
        /// any case. A value type, string or object T takes the first column of each row.
        /// </summary>
        public static async Task<List<T>> QueryAsync<T>(string sql, params SqlParameter[] parameters)
        {
            await using var connection = new SqlConnection(ConnectionString);
            await connection.OpenAsync();
            await using var command = new SqlCommand(sql, connection);
            command.Parameters.AddRange(parameters);
            await using var reader = await command.ExecuteReaderAsync();

            bool scalar = typeof(T).IsValueType || typeof(T) == typeof(string) || typeof(T) == typeof(object);
            var rows = new List<T>();
            while (await reader.ReadAsync())
            {
                if (scalar)
                {
                    rows.Add(reader.IsDBNull(0) ? default! : JToken.FromObject(reader.GetValue(0)).ToObject<T>()!);
                    continue;
                }

                var row = new JObject();
                for (int i = 0; i < reader.FieldCount; i++)
                    row[reader.GetName(i)] = reader.IsDBNull(i) ? JValue.CreateNull() : JToken.FromObject(reader.GetValue(i));
                rows.Add(row.ToObject<T>()!);
            }
            return rows;
        }

        public static async Task<int> ExecuteNonQueryAsync(string sql, params SqlParameter[] parameters)
        {
            await using var connection = new SqlConnection(ConnectionString);
            await connection.OpenAsync();
            await using var command = new SqlCommand(sql, connection);
            command.Parameters.AddRange(parameters);
            return await command.ExecuteNonQueryAsync();
        }
    }
}
