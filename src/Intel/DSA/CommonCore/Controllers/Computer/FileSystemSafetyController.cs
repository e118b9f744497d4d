using System.IO;
using Intel.DSA.CommonCore.Enums;
using Intel.DSA.CommonCore.Interfaces;

namespace Intel.DSA.CommonCore.Controllers.Computer
{
    public class FileSystemSafetyController : IFileSystemSafety
    {
        private readonly FileSystemController _fileSystem;

        public FileSystemSafetyController(FileSystemController fileSystem)
        {
            _fileSystem = fileSystem;
        }

        /// <summary>
        /// A file that does not exist yet is safe; a directory or a link in its place is not.
        /// </summary>
        public PathSafetyEnum IsFileSafe(string path, bool checkDirectory = true)
        {
            if (string.IsNullOrEmpty(path))
            {
                return PathSafetyEnum.EmptyPath;
            }
            if (_fileSystem.DirectoryExists(path))
            {
                return PathSafetyEnum.PathIsDirectory;
            }
            if (_fileSystem.IsLink(path))
            {
                return PathSafetyEnum.PathIsLink;
            }
            if (checkDirectory && IsDirectorySafe(Path.GetDirectoryName(Path.GetFullPath(path))) != PathSafetyEnum.SafeDirectory)
            {
                return PathSafetyEnum.DirectoryNotSafe;
            }

            return PathSafetyEnum.SafeFile;
        }

        /// <summary>
        /// A directory that does not exist yet is safe; a file or a link in its place is not.
        /// </summary>
        public PathSafetyEnum IsDirectorySafe(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return PathSafetyEnum.EmptyPath;
            }
            if (_fileSystem.FileExists(path))
            {
                return PathSafetyEnum.PathIsFile;
            }
            if (_fileSystem.IsLink(path))
            {
                return PathSafetyEnum.PathIsLink;
            }

            return PathSafetyEnum.SafeDirectory;
        }

        /// <summary>
        /// Creates the data directory when it is missing, unless verifyOnly is set; true when it is
        /// there and safe.
        /// </summary>
        public bool CreateOrVerifyDsaDirectoriesAndFiles(ISettingsRead settings, bool verifyOnly)
        {
            var dataPath = settings.GetDsaDataDirectory();
            if (!verifyOnly && !_fileSystem.DirectoryExists(dataPath) && IsDirectorySafe(dataPath) == PathSafetyEnum.SafeDirectory)
            {
                _fileSystem.CreateDirectory(dataPath);
            }

            return _fileSystem.DirectoryExists(dataPath) && IsDirectorySafe(dataPath) == PathSafetyEnum.SafeDirectory;
        }

        public void SafeFileDelete(string path)
        {
            if (_fileSystem.FileExists(path) && IsFileSafe(path) == PathSafetyEnum.SafeFile)
            {
                _fileSystem.DeleteFile(path);
            }
        }
    }
}
