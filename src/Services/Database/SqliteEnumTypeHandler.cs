using Dapper;
using System.Data;

namespace Jalrarix.Services.Database;

/// <summary>
/// TypeHandler personnalisé pour Dapper qui gère les enums correctement avec SQLCipher
/// </summary>
public class SqliteEnumTypeHandler<T> : SqlMapper.TypeHandler<T> where T : struct, Enum
{
    /// <summary>
    /// Null, DBNull, blank text and unknown names all give default(T), the zero value, instead of
    /// throwing. Name matching ignores case. Enum.TryParse also accepts numeric text such as "2",
    /// even when that value is not defined.
    /// </summary>
    public override T Parse(object value)
    {
        if (value == null || value is DBNull) return default;

        // SQLite retourne les enums comme des chaînes
        if (value is string s)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                return default;
            }

            if (Enum.TryParse<T>(s, ignoreCase: true, out var result))
            {
                return result;
            }

            // Valeur invalide stockée en base : retourne la valeur par défaut pour éviter de planter.
            return default;
        }

        // Si c'est un entier (peut arriver avec certaines configurations)
        if (value is int i)
        {
            // Only a boxed int is converted. Any other numeric type reaches the
            // InvalidCastException below.
            return (T)Enum.ToObject(typeof(T), i);
        }

        throw new InvalidCastException($"Cannot convert {value.GetType()} to {typeof(T).Name}");
    }

    public override void SetValue(IDbDataParameter parameter, T value)
    {
        // Stocker le nom de l'enum comme string
        parameter.DbType = DbType.String;
        // Stores the member name, for example UserRole values by name. Renaming a member makes the
        // old rows read back as default.
        parameter.Value = value.ToString();
    }
}
