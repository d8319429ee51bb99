// Replacement for SQLCipher's sqlcipher_export(target) SQL function: the encrypted SQLite that is served here
// (SQLite3 Multiple Ciphers) has no such function. It copies the schema and the data of the main database into
// the attached database named by its argument, as SQLCipher's does.
using Microsoft.Data.Sqlite;

namespace SqlCipherExport;

public static class SqlCipherExportFunction
{
    public static void AddSqlCipherExport(this SqliteConnection connection)
        => connection.CreateFunction("sqlcipher_export", (string target) => Export(connection, target));

    private static int Export(SqliteConnection connection, string target)
    {
        var objects = new List<(string Type, string Name, string Sql)>();
        using (var query = connection.CreateCommand())
        {
            query.CommandText = "SELECT type, name, sql FROM main.sqlite_master "
                + "WHERE sql IS NOT NULL AND name NOT LIKE 'sqlite_%' ORDER BY type = 'table' DESC";
            using var reader = query.ExecuteReader();
            while (reader.Read())
                objects.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2)));
        }

        foreach (var (type, name, sql) in objects)
        {
            // "CREATE TABLE x (...)" becomes "CREATE TABLE target.x (...)".
            var keywordEnd = sql.IndexOf(type, StringComparison.OrdinalIgnoreCase) + type.Length;
            using var command = connection.CreateCommand();
            command.CommandText = $"{sql[..keywordEnd]} \"{target}\".{sql[keywordEnd..].TrimStart()}";
            command.ExecuteNonQuery();
            if (type == "table")
            {
                command.CommandText = $"INSERT INTO \"{target}\".\"{name}\" SELECT * FROM main.\"{name}\"";
                command.ExecuteNonQuery();
            }
        }
        return 0;
    }
}
