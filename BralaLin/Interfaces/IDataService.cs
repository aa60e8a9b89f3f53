/*
 * Declares the asynchronous contract for saving uploaded data and for checking, restoring and
 * creating databases; every member returns a Task, so callers await each result.
 */
using System.Threading.Tasks;
using BralaLin.Models;

namespace BralaLin.Interfaces
{
    public interface IDataService
    {
        Task<UploadDataResponsev2> SaveUploadDataAsync(UploadDatav2 datav2);
        Task<bool> CheckDatabaseExists(string database);
        Task<bool> RestoreBdAsync(string pdvDbName, string extractPath);
        Task<bool> CreateBDPdvVentasAsync();
        Task<bool> CheckDatabaseSchemaAsync();
        Task<bool> IsThisAValidEmpresa(int idEmpresa);
    }
}
