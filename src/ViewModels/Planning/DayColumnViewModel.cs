/*
 * Groups one date's appointment slots with French day labels for a column. IsToday compares the
 * date against the machine's local date.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Jalrarix.ViewModels.Planning;

public class DayColumnViewModel
{
    public DateTime Date { get; }
    public string DayLabel { get; }
    public string ShortLabel { get; }
    public bool IsToday { get; }
    public List<AppointmentSlotViewModel> Appointments { get; }

    public DayColumnViewModel(DateTime date, List<AppointmentSlotViewModel> appointments)
    {
        Date = date;
        IsToday = date.Date == DateTime.Today;
        Appointments = appointments;

        var culture = CultureInfo.GetCultureInfo("fr-FR");
        DayLabel = date.ToString("dddd d MMMM", culture);
        // The length check keeps the slice from failing on an empty string. The first letter is
        // upper-cased because fr-FR day names come out in lower case, so "lundi 3 mars" becomes
        // "Lundi 3 mars". ShortLabel gets the same treatment.
        if (DayLabel.Length > 0)
        {
            DayLabel = char.ToUpper(DayLabel[0]) + DayLabel[1..];
        }

        ShortLabel = date.ToString("ddd d", culture);
        if (ShortLabel.Length > 0)
        {
            ShortLabel = char.ToUpper(ShortLabel[0]) + ShortLabel[1..];
        }
    }
}
