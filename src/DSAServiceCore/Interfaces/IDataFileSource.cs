/*
 * Contract for a container of named files, each opened as a stream.
 */
using System.Collections.Generic;
using System.IO;

namespace DSAServiceCore.Interfaces
{
    public interface IDataFileSource
    {
        Stream GetFile(string filename);
        List<string> GetFileNames();
    }
}
