/*
 * Wraps one custom field definition and its optional stored value for editing, exposing the stored
 * string through one of four typed observable properties chosen by the field type. The constructor
 * splits the definition's options and loads the stored string into the matching typed property
 * while write-back is muted. After that, each edit to a typed property is turned back into a
 * string and written into the attached value entity, with UpdatedAt set in UTC. When no entity is
 * attached, edits stay in the view model until CreateNewValueEntity builds one from the current
 * typed value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalrarix.Core;
using Jalrarix.Models.Domain;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Jalrarix.ViewModels
{
    public partial class CustomFieldItemViewModel : ObservableObject
    {
        // Propriétés non observables
        public CustomFieldDefinition Definition { get; }
        /// <summary>
        /// While this is null, the change handlers write nothing, so edits live only in the typed
        /// properties.
        /// </summary>
        public CustomFieldValue? ValueEntity { get; set; }
        public string FieldName => Definition.FieldName;
        public CustomFieldType FieldType => Definition.FieldType;
        public bool IsRequired => Definition.IsRequired;
        public List<string> SelectOptions { get; }

        /// <summary>
        /// True only while the constructor runs LoadValue, so filling the typed properties from
        /// storage does not write back or touch UpdatedAt.
        /// </summary>
        private bool _isLoading;

        // Valeurs typées
        [ObservableProperty]
        private string _value = string.Empty;

        [ObservableProperty]
        private decimal? _numericValue;

        [ObservableProperty]
        private bool _boolValue;

        [ObservableProperty]
        private DateTimeOffset? _dateValue;

        public CustomFieldItemViewModel(
            CustomFieldDefinition definition,
            CustomFieldValue? value)
        {
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            ValueEntity = value;
            // Entries are split on semicolons, trimmed, and empty ones dropped, so "A; B;;C "
            // gives ["A", "B", "C"].
            SelectOptions = string.IsNullOrWhiteSpace(definition.SelectOptions)
                ? new List<string>()
                : definition.SelectOptions
                    .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .ToList();

            // ValueEntity is already set, but the handlers are suppressed while loading, so the
            // stored value and UpdatedAt are left untouched.
            _isLoading = true;
            LoadValue();
            _isLoading = false;
        }

        private void LoadValue()
        {
            // A missing entity or a blank stored string resets all four typed properties to their
            // defaults.
            if (ValueEntity is null || string.IsNullOrWhiteSpace(ValueEntity.Value))
            {
                Value = string.Empty;
                NumericValue = null;
                BoolValue = false;
                DateValue = null;
                return;
            }

            var raw = ValueEntity.Value;

            // Only the property matching the field type is set; the others keep their defaults,
            // and an unlisted type sets none.
            switch (Definition.FieldType)
            {
                case CustomFieldType.Text:
                case CustomFieldType.Select:
                case CustomFieldType.MultilineText:
                    Value = raw;
                    break;
                case CustomFieldType.Number:
                    // Parsing uses the invariant culture with NumberStyles.Any, so "1,234.5" gives
                    // 1234.5; unparseable text gives null instead of throwing.
                    NumericValue = decimal.TryParse(raw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : null;
                    break;
                case CustomFieldType.Bool:
                    // Only text that parses as true, such as "True" or "true", yields true;
                    // anything else, unparseable text included, yields false.
                    BoolValue = bool.TryParse(raw, out var b) && b;
                    break;
                case CustomFieldType.Date:
                    DateValue = DateTime.TryParse(raw, out var d) ? new DateTimeOffset(d) : null;
                    break;
            }
        }

        /// <summary>
        /// The new entity is attached as ValueEntity, so later edits update it in place through the
        /// change handlers.
        /// </summary>
        public CustomFieldValue CreateNewValueEntity(Guid patientId)
        {
            var entity = new CustomFieldValue
            {
                Id = Guid.NewGuid(),
                CustomFieldDefinitionId = Definition.Id,
                PatientId = patientId,
                Value = GetCurrentValueAsString(),
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };

            ValueEntity = entity;
            return entity;
        }

        private string GetCurrentValueAsString()
        {
            // The formats match the change handlers: Bool true becomes "true", Number 3.50 becomes
            // "3.50", and a null number or date becomes an empty string.
            return Definition.FieldType switch
            {
                CustomFieldType.Text or CustomFieldType.Select or CustomFieldType.MultilineText
                    => Value,
                CustomFieldType.Number => NumericValue?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
                CustomFieldType.Bool => BoolValue.ToString().ToLower(),
                CustomFieldType.Date => DateValue?.DateTime.ToString("o") ?? string.Empty,
                _ => string.Empty
            };
        }

        /// <summary>
        /// The generated setter calls this only when the value actually changes, so assigning the
        /// same value leaves UpdatedAt alone.
        /// </summary>
        partial void OnValueChanged(string value)
        {
            if (ValueEntity is not null && !_isLoading)
            {
                ValueEntity.Value = value;
                ValueEntity.UpdatedAt = DateTime.UtcNow;
            }
        }

        partial void OnNumericValueChanged(decimal? value)
        {
            if (ValueEntity is not null && !_isLoading)
            {
                ValueEntity.Value = value?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
                ValueEntity.UpdatedAt = DateTime.UtcNow;
            }
        }

        partial void OnBoolValueChanged(bool value)
        {
            if (ValueEntity is not null && !_isLoading)
            {
                ValueEntity.Value = value.ToString().ToLower();
                ValueEntity.UpdatedAt = DateTime.UtcNow;
            }
        }

        partial void OnDateValueChanged(DateTimeOffset? value)
        {
            if (ValueEntity is not null && !_isLoading)
            {
                ValueEntity.Value = value?.DateTime.ToString("o") ?? string.Empty;
                ValueEntity.UpdatedAt = DateTime.UtcNow;
            }
        }
    }
}
