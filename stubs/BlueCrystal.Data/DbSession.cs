// A stand-in for the BlueCrystal.Data data access layer, handing the work to MySqlConnector.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Globalization;
using MySqlConnector;

namespace BlueCrystal.Data
{
    public class DbSession
    {
        private static DbSession defaultSession;

        public static DbSession Default
        {
            get
            {
                if (defaultSession == null)
                    defaultSession = new DbSession(ConfigurationManager.ConnectionStrings["Default"].ConnectionString);
                return defaultSession;
            }
        }

        private readonly string connectionString;

        private DbSession(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public SqlSection FromSql(string sql)
        {
            return new SqlSection(connectionString, sql, CommandType.Text);
        }

        public ProcSection FromProc(string name)
        {
            return new ProcSection(connectionString, name);
        }

        public int Excute(string sql)
        {
            return FromSql(sql).Execute();
        }
    }

    public class SqlSection
    {
        private readonly string connectionString;
        protected readonly MySqlCommand Command;

        internal SqlSection(string connectionString, string text, CommandType type)
        {
            this.connectionString = connectionString;
            Command = new MySqlCommand(text) { CommandType = type };
        }

        protected T Run<T>(Func<MySqlCommand, T> work)
        {
            using (var connection = new MySqlConnection(connectionString))
            {
                connection.Open();
                Command.Connection = connection;
                try { return work(Command); }
                finally { Command.Connection = null; }
            }
        }

        public DataTable ToDataTable()
        {
            return Run(command =>
            {
                var table = new DataTable();
                using (var adapter = new MySqlDataAdapter(command))
                    adapter.Fill(table);
                return table;
            });
        }

        public int Execute()
        {
            return Run(command => command.ExecuteNonQuery());
        }

        public T ToScalar<T>()
        {
            object value = Run(command => command.ExecuteScalar());
            if (value == null || value is DBNull)
                return default(T);
            if (value is T)
                return (T)value;
            Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }

    public class ProcSection : SqlSection
    {
        internal ProcSection(string connectionString, string name)
            : base(connectionString, name, CommandType.StoredProcedure)
        {
        }

        public void AddInputParameter(string name, DbType type, object value)
        {
            Command.Parameters.Add(new MySqlParameter(name.TrimStart('@'), value ?? DBNull.Value) { DbType = type });
        }

        public void AddOutputParameter(string name, DbType type, int size)
        {
            Command.Parameters.Add(new MySqlParameter { ParameterName = name.TrimStart('@'), DbType = type, Size = size, Direction = ParameterDirection.Output });
        }

        public DataTable ToDataTable(out Dictionary<string, object> outValues)
        {
            DataTable table = ToDataTable();
            outValues = new Dictionary<string, object>();
            foreach (MySqlParameter parameter in Command.Parameters)
            {
                if (parameter.Direction == ParameterDirection.Input)
                    continue;
                object value = parameter.Value is DBNull ? null : parameter.Value;
                if (value != null && parameter.DbType == DbType.Int32)
                    value = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                outValues[parameter.ParameterName.TrimStart('@')] = value;
            }
            return table;
        }
    }
}
