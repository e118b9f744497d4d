// Downloads the configuration data at the URI given, through the download cache, and describes it.
using System;
using System.IO;
using DSAServiceCore.Controllers;
using DSAServiceCore.Controllers.Configuration;
using DSAServiceCore.Controllers.Network;

// The using declaration disposes the controller only when the program ends, after every await
// below.
using var downloadController = new DownloadController(new DownloadCacheController());
// args[0] must be an absolute URI; with no argument the index throws before anything is
// downloaded.
var download = await downloadController.DownloadBinaryUsingCache(new Uri(args[0]));

using var zip = new ZipController(new MemoryStream(download.Content));
var configuration = new ConfigurationDataSourceController(zip, new Uri(args[0]));
Console.WriteLine($"Payload: {configuration.GetConfigurationMetadata().PayloadId}");
Console.WriteLine($"From cache: {download.FromCache}");
Console.WriteLine($"Data version supported: {await configuration.DoesClientSupportDataVersion()}");
Console.WriteLine($"Files: {string.Join(", ", zip.GetFileNames())}");
