/*
 * The add-on's start: creates GraphAssetMetadataService from configuration.
 */
using EPiServer.Cms.WelcomeIntegration.Core.Internal;
using EPiServer.ContentGraph.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.Cms.WelcomeIntegration.Graph
{
    public static class GraphServiceCollectionExtensions
    {
        /// <summary>
        /// Binds CMPGraphOptions from EPiServer:Cms:CMPGraph and OptiGraphOptions from
        /// Optimizely:ContentGraph, and registers GraphAssetMetadataService as the
        /// IDAMAssetMetadataService singleton.
        /// </summary>
        public static IServiceCollection AddGraphAssetMetadataService(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddSingleton(configuration.GetSection("EPiServer:Cms:CMPGraph").Get<CMPGraphOptions>() ?? new CMPGraphOptions());
            services.AddSingleton(configuration.GetSection("Optimizely:ContentGraph").Get<OptiGraphOptions>() ?? new OptiGraphOptions());
            services.AddHttpClient();
            return services.AddSingleton<IDAMAssetMetadataService, GraphAssetMetadataService>();
        }
    }
}
