using Dapper;
using System.Data;

namespace Jalrarix.Services.Database;

/// <summary>
/// TypeHandler personnalisé pour Dapper qui gère les Guid correctement avec SQLCipher
/// </summary>
public class SqliteGuidTypeHandler : SqlMapper.TypeHandler<Guid>
{
    /// <summary>
    /// Null or blank text gives Guid.Empty. Malformed text makes Guid.Parse throw a
    /// FormatException.
    /// </summary>
    public override Guid Parse(object value)
    {
        if (value == null || value is DBNull) return Guid.Empty;

        // SQLite / SQLCipher retourne potentiellement des formats variés
        if (value is string s)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                return Guid.Empty;
            }

            return Guid.Parse(s);
        }
        if (value is Guid g) return g;

        throw new InvalidCastException($"Cannot convert {value.GetType()} to Guid");
    }

    public override void SetValue(IDbDataParameter parameter, Guid value)
    {
        // Stocker le Guid comme string avec le format standard
        parameter.DbType = DbType.String;
        // This is the same form that Guid.ToString() produces, so ids written here match those
        // bound as strings in TestResultService.
        parameter.Value = value.ToString("D"); // Format standard hyphané: xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx
    }
}
