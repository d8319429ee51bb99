/*
 * Contract to check asynchronously whether an application update is available.
 */
using System.Threading.Tasks;
using Jalrarix.Models.Api;

namespace Jalrarix.Services.Interfaces
{
    public interface IUpdateService
    {
        Task<UpdateCheckResult> CheckForUpdateAsync();
    }
}
