/*
 * Runs SQL directly against the sample database for the request tests. Each call opens a fresh
 * connection and disposes both the command and the connection before it returns.
 */
using MySqlConnector;

namespace NVEngine.Tests
{
    /// <summary>
    /// The sample database on 127.0.0.1, as db/start.sh loads it.
    /// </summary>
    public static class Db
    {
        private const string Connection = "Server=127.0.0.1;Port=3306;Database=nvsite;User ID=nvsite;Password=nvsite;";

        public static int Execute(string sql, params object[] values)
        {
            using (var connection = new MySqlConnection(Connection))
            using (MySqlCommand command = Command(connection, sql, values))
                return command.ExecuteNonQuery();
        }

        public static object Scalar(string sql, params object[] values)
        {
            using (var connection = new MySqlConnection(Connection))
            using (MySqlCommand command = Command(connection, sql, values))
                return command.ExecuteScalar();
        }

        private static MySqlCommand Command(MySqlConnection connection, string sql, object[] values)
        {
            connection.Open();
            var command = new MySqlCommand(sql, connection);
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("@p" + i, values[i]);
            return command;
        }
    }
}
