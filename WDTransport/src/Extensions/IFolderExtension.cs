/*
 * Creates a folder after recursively creating every missing ancestor, so the topmost missing
 * ancestor is created first.
 */
using WDTransport.Factories;
using WDTransport.Functions;

namespace WDTransport.Extensions
{
    public static class IFolderExtension
    {
        public static void CreateFullPath(this IFolder folder)
        {
            if (!folder.Parent.Exists)
            {
                CreateFullPath(folder.Parent);
            }

            folder.Create();
        }
    }
}
