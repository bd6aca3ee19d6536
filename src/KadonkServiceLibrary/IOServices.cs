using System.IO;

namespace KadonkServiceLibrary
{
    public static class IOServices
    {
        /// <summary>
        /// The file name of the path, with its extension.
        /// </summary>
        public static string GetFileName(string path)
        {
            return Path.GetFileName(path);
        }

        /// <summary>
        /// Copies the file into the folder under its own name, overwriting what is there.
        /// </summary>
        public static void CopyFile(string file, string folder)
        {
            // Only the file's name is kept, so any file of that name already in the folder is
            // replaced.
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
        }
    }
}
