/*
 * Supplies property descriptors (name, getter, setter, value type) that hand-built compiled
 * bindings use to read and write fields of earlier assessment and follow-up records and to read
 * the patient view model's delete command. Each call returns a new ClrPropertyInfo.
 */
using Avalonia.Data.Core;
using Jalrarix.Models.Domain;
using Jalrarix.ViewModels;

namespace CompiledAvaloniaXaml
{
    /// <summary>
    /// Descriptions de propriétés pour les liaisons compilées construites à la main
    /// (PatientAnamnesisGeneralSection.ControlBuilders), à la manière de ce que le compilateur XAML émet.
    /// </summary>
    internal static class XamlIlHelpers
    {
        /// <summary>
        /// The setter unboxes straight to DateTime, so writing null through it throws; among these
        /// descriptors only EndDate accepts null.
        /// </summary>
        public static IPropertyInfo GetAssessmentDatePropertyInfo() => new ClrPropertyInfo(
            nameof(BilanAnterieur.AssessmentDate),
            o => ((BilanAnterieur)o).AssessmentDate,
            (o, v) => ((BilanAnterieur)o).AssessmentDate = (DateTime)v!,
            typeof(DateTime));

        public static IPropertyInfo GetBilanSpecialtyPropertyInfo() => new ClrPropertyInfo(
            nameof(BilanAnterieur.Specialty),
            o => ((BilanAnterieur)o).Specialty,
            (o, v) => ((BilanAnterieur)o).Specialty = (string)v!,
            typeof(string));

        public static IPropertyInfo GetBilanPractitionerNamePropertyInfo() => new ClrPropertyInfo(
            nameof(BilanAnterieur.PractitionerName),
            o => ((BilanAnterieur)o).PractitionerName,
            (o, v) => ((BilanAnterieur)o).PractitionerName = (string)v!,
            typeof(string));

        /// <summary>
        /// The setter is null, so the command can only be read through this descriptor, which fits
        /// a one-way binding.
        /// </summary>
        public static IPropertyInfo GetDeleteBilanAnterieurCommandPropertyInfo() => new ClrPropertyInfo(
            nameof(PatientDetailViewModel.DeleteBilanAnterieurCommand),
            o => ((PatientDetailViewModel)o).DeleteBilanAnterieurCommand,
            null,
            typeof(CommunityToolkit.Mvvm.Input.IAsyncRelayCommand<BilanAnterieur>));

        public static IPropertyInfo GetStartDatePropertyInfo() => new ClrPropertyInfo(
            nameof(SuiviAnterieur.StartDate),
            o => ((SuiviAnterieur)o).StartDate,
            (o, v) => ((SuiviAnterieur)o).StartDate = (DateTime)v!,
            typeof(DateTime));

        /// <summary>
        /// Casting to DateTime? lets a cleared date be stored as null instead of throwing.
        /// </summary>
        public static IPropertyInfo GetEndDatePropertyInfo() => new ClrPropertyInfo(
            nameof(SuiviAnterieur.EndDate),
            o => ((SuiviAnterieur)o).EndDate,
            (o, v) => ((SuiviAnterieur)o).EndDate = (DateTime?)v,
            typeof(DateTime?));
    }
}
