/*
 * Contract for custom fields defined by a practitioner. Definitions are listed per user Id, while
 * a value is addressed by the pair of definition Id and patient Id, which is how GetValueAsync and
 * DeleteValueAsync find a single value.
 */
using Jalrarix.Models.Domain;

namespace Jalrarix.Services.Interfaces;

/// <summary>
/// Champs personnalisés d'un praticien (définitions) et leurs valeurs par patient.
/// </summary>
public interface ICustomFieldService
{
    Task<List<CustomFieldDefinition>> GetDefinitionsByUserIdAsync(Guid userId);
    Task<CustomFieldDefinition?> GetDefinitionByIdAsync(Guid id);
    Task<CustomFieldDefinition> CreateDefinitionAsync(CustomFieldDefinition definition);
    Task<bool> UpdateDefinitionAsync(CustomFieldDefinition definition);
    Task<bool> DeleteDefinitionAsync(Guid id);
    Task<List<CustomFieldValue>> GetValuesByPatientIdAsync(Guid patientId);
    Task<CustomFieldValue?> GetValueAsync(Guid customFieldDefinitionId, Guid patientId);
    Task<CustomFieldValue> SaveValueAsync(CustomFieldValue value);
    Task<bool> DeleteValueAsync(Guid customFieldDefinitionId, Guid patientId);
    /// <summary>
    /// Removes one patient's values across all definitions.
    /// </summary>
    Task<bool> DeleteAllValuesForPatientAsync(Guid patientId);
}
