/*
 * Contract for reading configuration data: its source URI, its metadata in sync and async forms,
 * and checks of the data and client versions.
 */
using System;
using System.Threading.Tasks;
using DSAServiceCore.Models;

namespace DSAServiceCore.Interfaces
{
    public interface IConfigurationDataSource
    {
        Uri SourceUri { get; }
        Task<bool> DoesClientSupportDataVersion();
        Task<Version> GetCurrentDsaClientVersion();
        Task<ConfigurationMetadata> GetConfigurationMetadataAsync();
        ConfigurationMetadata GetConfigurationMetadata();
    }
}
