using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using DSAServiceCore.Interfaces;
using DSAServiceCore.Models;

namespace DSAServiceCore.Controllers
{
    /// <summary>
    /// A read-only view of a ZIP archive. Each instance owns its archive, and disposing it disposes
    /// that archive.
    /// </summary>
    public class ZipController : IDataFileSource, IDisposable
    {
        private readonly ZipArchive _zipArchive;

        /// <summary>
        /// Leaves the archive null, so only Dispose can be called safely.
        /// </summary>
        public ZipController()
        {
        }

        public ZipController(Stream zipDataStream)
        {
            try
            {
                // Wraps a non-ZIP or unreadable stream as InvalidZipException.
                _zipArchive = new ZipArchive(zipDataStream, ZipArchiveMode.Read);
            }
            catch (Exception e) when (e is ArgumentException || e is ArgumentNullException || e is InvalidDataException)
            {
                throw new InvalidZipException("Invalid ZIP", e);
            }
        }

        /// <summary>
        /// List all the files within the ZipArchive.
        /// </summary>
        /// <returns>A list of the file names</returns>
        /// <remarks>
        /// All of the names returned will be relative to the root of the archive, and the files will be
        /// returned in the order they appear within the Zip file.
        /// </remarks>
        public List<string> GetFileNames()
        {
            // Get the full filenames from the zip file
            return _zipArchive.Entries.Select(e => e.FullName).ToList();
        }

        /// <exception cref="ZipReadException">In the event that the requested file exists but the Zip archive cannot be read</exception>
        public Stream GetFile(string filename)
        {
            if (filename == null)
            {
                throw new ArgumentNullException(nameof(filename));
            }
            if (filename == string.Empty)
            {
                throw new ArgumentException(null, nameof(filename));
            }

            ZipArchiveEntry requestedFileEntry = null;
            try
            {
                // The name match ignores case, and the first matching entry wins.
                foreach (var entry in _zipArchive.Entries)
                {
                    if (string.Compare(entry.FullName, filename, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        requestedFileEntry = entry;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                throw new ZipSearchException($"Exception finding {filename} {e.GetType()}:{e.Message}", e);
            }

            if (requestedFileEntry == null)
            {
                // A missing entry gives FileNotFoundException, not a wrapped zip error.
                throw new FileNotFoundException(filename + " does not exist");
            }

            try
            {
                // The caller owns the returned stream and must dispose it.
                return requestedFileEntry.Open();
            }
            catch (Exception e)
            {
                throw new ZipReadException($"Error reading {filename} {e.GetType()}:{e.Message}", e);
            }
        }

        public void Dispose()
        {
            _zipArchive?.Dispose();
        }
    }
}
