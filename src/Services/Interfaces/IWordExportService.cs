using System;
using System.Threading.Tasks;

namespace Jalrarix.Services.Interfaces
{
    /// <summary>
    /// The caller chooses the output path; the file is written there rather than returned as bytes,
    /// unlike the PDF service.
    /// </summary>
    public interface IWordExportService
    {
        /// <summary>
        /// Exporte un bilan complet en fichier .docx
        /// </summary>
        /// <param name="assessmentId">ID du bilan à exporter</param>
        /// <param name="outputPath">Chemin du fichier de sortie</param>
        /// <returns>True si l'export a réussi</returns>
        Task<bool> ExportAssessmentAsync(Guid assessmentId, string outputPath);
    }
}
