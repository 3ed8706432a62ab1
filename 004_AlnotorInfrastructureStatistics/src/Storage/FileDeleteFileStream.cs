/*
 * Provides a file stream that deletes its own file once disposed.
 */
using System.IO;

namespace Alnotor.Infrastructure.Statistics.Storage
{
    internal class FileDeleteFileStream : FileStream
    {
        private string fileName;

        public FileDeleteFileStream(string path, FileMode mode): base(path, mode)
        {
            fileName = path;
            this.Mode = mode;
        }

        public FileMode Mode { get; }

        protected override void Dispose(bool disposing)
        {
            // The base stream is disposed first so the handle is released before the delete; a
            // failed delete is ignored.
            base.Dispose(disposing);
            try
            {
                if (File.Exists(fileName))
                    File.Delete(fileName);
            }
            catch
            {

            }
        }
    }
}
