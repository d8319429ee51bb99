namespace Jalrarix.Core;

/// <summary>
/// Filtre de statut de la liste des factures ; All (0) est la valeur par défaut.
/// </summary>
public enum FactureStatusFilter
{
    All = 0,
    PendingOnly = 1,
    PaidOnly = 2
}
