/*
 * Empties a folder by deleting each file it directly holds, then each subfolder recursively,
 * leaving the folder itself in place.
 */
using System.IO;



namespace Ellenex.Util
{
    class FileUtilities
    {
        public static void FlushFolder(string path)
        {
            var directory = new DirectoryInfo(path);
            foreach (var f in directory.GetFiles())
            {
                f.Delete();
            }

            foreach (var subfolder in directory.GetDirectories())
            {
                subfolder.Delete(true);
            }
        }
    }
}
