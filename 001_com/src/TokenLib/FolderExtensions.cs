using System.IO;
using System.Threading.Tasks;
using PCLStorage;

namespace TokenLib
{
    public static class FolderExtensions
    {
        /// <summary>
        /// True when the file in the folder holds no bytes.
        /// </summary>
        public static async Task<bool> IsFileEmptyAsync(this IFolder folder, string fileName)
        {
            var file = await folder.GetFileAsync(fileName);
            using (Stream stream = await file.OpenAsync(PCLStorage.FileAccess.Read))
            {
                return stream.Length == 0;
            }
        }
    }
}
