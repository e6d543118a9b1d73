/*
 * Creates a top-level storage folder for a namespace, and deletes either that namespace's items or
 * its database.
 */
using System.Threading.Tasks;
using Windows.Storage;

namespace DraleRel.shared.CrossCuttingConcerns
{
    internal interface ILocalStorage
    {
        Task DeleteAllItemsInFolder(string nameSpace);
        Task DeleteDb(string nameSpace);
        Task<StorageFolder> CreateTopLevelFolder(string nameSpace);
    }
}
