using System.Threading.Tasks;
using Jalrarix.Models.Security;

namespace Jalrarix.Services.Interfaces
{
    /// <summary>
    /// Service pour gérer les tokens Remember Me
    /// </summary>
    public interface IRememberMeService
    {
        /// <summary>
        /// Sauvegarde un token Remember Me
        /// </summary>
        /// <param name="email">Email de l'utilisateur</param>
        Task SaveAsync(string email);

        /// <summary>
        /// Charge le token Remember Me
        /// </summary>
        /// <returns>Le token s'il existe, null sinon</returns>
        Task<RememberMeToken?> LoadTokenAsync();

        /// <summary>
        /// Efface le token Remember Me
        /// </summary>
        Task ClearAsync();

        /// <summary>
        /// Récupère l'email du dernier utilisateur qui s'est connecté
        /// </summary>
        Task<string?> GetRememberedEmailAsync();

        /// <summary>
        /// Sauvegarde la préférence "Se souvenir de moi"
        /// </summary>
        Task SavePreferenceAsync(bool rememberMe);

        /// <summary>
        /// Charge la préférence "Se souvenir de moi"
        /// </summary>
        Task<bool> GetPreferenceAsync();
    }
}
