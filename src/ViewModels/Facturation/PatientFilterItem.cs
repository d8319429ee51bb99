/*
 * Pairs an optional patient identifier with its display label; the shared All entry has a null Id.
 */
using System;

namespace Jalrarix.ViewModels.Facturation;

public sealed class PatientFilterItem
{
    public static readonly PatientFilterItem All = new(null, "Tous les patients");

    public Guid? Id { get; }
    public string Label { get; }

    public PatientFilterItem(Guid? id, string label)
    {
        Id = id;
        Label = label;
    }
}
