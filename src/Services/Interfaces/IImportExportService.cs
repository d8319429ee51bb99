using System.Threading.Tasks;

namespace Jalrarix.Services.Interfaces
{
    /// <summary>
    /// Export / import des données de l'utilisateur en archive zip (implémenté par ImportExportService)
    /// </summary>
    public interface IImportExportService
    {
        Task<bool> ExportAsync(string destinationZipPath);
        Task<bool> ImportAsync(string sourceZipPath);
    }
}
