/*
 * The host's part, and no more: builds the services through the add-on's registration from
 * appsettings.json and environment variables, checks the configuration, then looks the ids up and
 * prints the result as JSON. Usage: example [Image|Video|File] ID...
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using EPiServer.Cms.WelcomeIntegration.Core.Internal;
using EPiServer.Cms.WelcomeIntegration.Graph;
using EPiServer.Cms.WelcomeIntegration.UI;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

var configuration = new ConfigurationBuilder()
    .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
    .AddEnvironmentVariables()
    .Build();
using var services = new ServiceCollection()
    .AddLogging(logging => logging.AddConsole().SetMinimumLevel(LogLevel.Warning))
    .AddGraphAssetMetadataService(configuration)
    .BuildServiceProvider();
var metadataService = services.GetRequiredService<IDAMAssetMetadataService>();
try
{
    metadataService.EnsureConfiguration();
}
catch (ArgumentException ex)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}

DAMAssetType? assetType = args.Length > 0 && Enum.GetNames<DAMAssetType>().Contains(args[0]) ? Enum.Parse<DAMAssetType>(args[0]) : null;
var ids = args.Skip(assetType.HasValue ? 1 : 0).ToArray();
if (ids.Length == 0)
{
    Console.Error.WriteLine("Usage: example [Image|Video|File] ID...");
    return 2;
}

// One id is a single lookup, several are one batch lookup.
object result = ids.Length == 1
    ? await metadataService.GetAssetMetadata(ids[0], assetType)
    : await metadataService.GetAssetMetadata(ids.Select(id => new DAMAssetIdentity { Id = id, Metadata = new DAMAssetMetadata { Type = assetType } }).ToList());
Console.WriteLine(JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
return 0;
