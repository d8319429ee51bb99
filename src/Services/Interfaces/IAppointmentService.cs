/*
 * Contract for reading appointments by date range or by Id and for writing them, including cutting
 * a recurrence group from a given UTC date onward, a call that returns a list of appointments.
 */
using Jalrarix.Models.Domain;

namespace Jalrarix.Services.Interfaces;

/// <summary>
/// Rendez-vous (dates en UTC, suppression logique).
/// </summary>
public interface IAppointmentService
{
    Task<List<Appointment>> GetByWeekAsync(DateTime weekStart, DateTime weekEnd);
    Task<List<Appointment>> GetByPeriodAsync(DateTime start, DateTime end);
    Task<Appointment?> GetByIdAsync(Guid id);
    Task<Appointment> CreateAsync(Appointment appointment);
    Task<bool> UpdateAsync(Appointment appointment);
    Task<bool> DeleteAsync(Guid id);
    Task<List<Appointment>> DeleteRecurrenceGroupFromAsync(Guid recurrenceGroupId, DateTime fromDateUtc);
}
