namespace Jalrarix.Core;

/// <summary>
/// Statut d'une facture, stocké en int (FactureService : WHERE Status = 0 pour les factures en attente).
/// </summary>
public enum FactureStatus
{
    Pending = 0,
    Paid = 1
}
