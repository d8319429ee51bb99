/*
 * Contract that produces the practitioner header text synchronously, with no inputs.
 */
namespace Jalrarix.Services.Interfaces
{
    public interface IPractitionerNarrativeService
    {
        string GeneratePractitionerHeader();
    }
}
