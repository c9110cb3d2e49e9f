/*
 * Writes a subclass's bytes to a path and reports success only when the file on disk has the
 * length that GetFileSize returns; any exception also gives false.
 */
using System.IO;

namespace ValnoZa.General
{
    public abstract class BinaryFile
    {
        protected abstract int GetFileSize();
        protected abstract byte[] GetFileData();

        public bool WriteFile(string path)
        {
            byte[] bytes = GetFileData();
            bool successfullyWritten = false;
            try
            {
                File.WriteAllBytes(path, bytes);
                var file = new FileInfo(path);
                // Example: if GetFileData returns 100 bytes but GetFileSize says 120, the method
                // returns false even though the file was written.
                if (file.Length == GetFileSize())
                {
                    successfullyWritten = true;
                }
            }
            catch
            {
                successfullyWritten = false;
            }

            return successfullyWritten;
        }
    }
}
