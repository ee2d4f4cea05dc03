/*
 * One test a job, through the add-on's registration and IDAMAssetMetadataService, against the
 * graph server stand-in started in-process on 127.0.0.1 with its sample data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using EPiServer.Cms.WelcomeIntegration.Core.Internal;
using EPiServer.Cms.WelcomeIntegration.UI;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Testing;
using Xunit;

namespace EPiServer.Cms.WelcomeIntegration.Graph.Tests
{
    public class GraphServerFixture : IAsyncLifetime
    {
        /// <summary>
        /// This is the key the server accepts; tests pass it as the CMP key, as the graph key or as
        /// neither, to choose which key source is used.
        /// </summary>
        public const string Key = "test-key";
        private WebApplication _server;

        public string Address { get; private set; }

        public async Task InitializeAsync()
        {
            _server = GraphServer.Create(new[] { "--urls", "http://127.0.0.1:0", "--key", Key });
            await _server.StartAsync();
            Address = _server.Urls.First();
        }

        public async Task DisposeAsync()
        {
            await _server.DisposeAsync();
        }
    }

    public class GraphAssetMetadataServiceTests : IClassFixture<GraphServerFixture>
    {
        private const string HarbourImage = "714f9924217e46ef865d1da829f0f615";
        private const string HarbourWideRendition = "6df06161f1fb42d3a086779cf72de3ea";
        private const string TeamImage = "67ef2e133a2640359e2992fd4a0468fc";
        private const string TourVideo = "c531567e8a714bf28a3172fecd864221";
        private const string PriceList = "1dc5afe8dd2340489f847e61ade31ae5";
        private readonly GraphServerFixture _server;

        public GraphAssetMetadataServiceTests(GraphServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public async Task SingleLookupFindsAssetsAndRenditions()
        {
            // Only the CMP key is set here, so these lookups authenticate with it.
            var service = Create(GraphServerFixture.Key, null, _server.Address).Service;

            // No type is given, so the video is found without naming its type.
            Assert.Equal("Product tour", (await service.GetAssetMetadata(TourVideo)).Title);

            var image = await service.GetAssetMetadata(Guid.Parse(HarbourImage), DAMAssetType.Image);
            Assert.Equal(("4000", "2667", "Boats moored in a calm harbour"), (image.Width, image.Height, image.AltText));
            Assert.Equal((0.42, 0.61), (image.FocalPoint.X, image.FocalPoint.Y));
            Assert.Equal("20250314T092653Z", image.VersionId);

            // A rendition's id gives the asset that owns it, with the rendition's own url and
            // size.
            var rendition = await service.GetAssetMetadata(HarbourWideRendition);
            Assert.Equal((HarbourImage, "https://assets.example.com/images/harbour-wide.jpg", "1920", "800"),
                (rendition.AssetId, rendition.Url, rendition.Width, rendition.Height));

            // An image id asked for as a video matches nothing and gives null, as does an id of
            // only a space.
            Assert.Null(await service.GetAssetMetadata(HarbourImage, DAMAssetType.Video));
            Assert.Null(await service.GetAssetMetadata(" "));
            // The original asset's id wins over the random guid, which matches no record.
            Assert.Equal(TeamImage, (await service.GetAssetMetadata(Guid.NewGuid(), null, Guid.Parse(TeamImage))).AssetId);
        }

        [Fact]
        public async Task BatchLookupMapsEveryGuidAndDropsOtherIds()
        {
            var unknown = Guid.NewGuid();
            var results = await Create(GraphServerFixture.Key, null, _server.Address).Service.GetAssetMetadata(new List<DAMAssetIdentity>
            {
                new DAMAssetIdentity { Id = HarbourImage, Metadata = new DAMAssetMetadata { Type = DAMAssetType.Image } },
                new DAMAssetIdentity { Id = TourVideo },
                new DAMAssetIdentity { Id = PriceList, Metadata = new DAMAssetMetadata { Type = DAMAssetType.File } },
                new DAMAssetIdentity { Id = unknown.ToString() },
                new DAMAssetIdentity { Id = "not-a-guid" }
            });

            // Five identities give four entries: the unknown guid is kept with a null value, while
            // "not-a-guid" has no guid to key it and is left out.
            Assert.Equal(4, results.Count);
            Assert.Equal("Harbour at dawn", results[Guid.Parse(HarbourImage)].Title);
            Assert.Equal("Product tour", results[Guid.Parse(TourVideo)].Title);
            Assert.Equal("Price list", results[Guid.Parse(PriceList)].Title);
            Assert.Null(results[unknown]);
        }

        [Fact]
        public async Task EnsureConfigurationNeedsAKeyAndAGatewayAndWarnsOnceOnTheGraphKey()
        {
            // Without any key, and then without a gateway, EnsureConfiguration throws, and its
            // message names the missing setting.
            Assert.Contains("SingleKey", Assert.Throws<ArgumentException>(() => Create(null, null, _server.Address).Service.EnsureConfiguration()).Message);
            Assert.Contains("GatewayAddress", Assert.Throws<ArgumentException>(() => Create(GraphServerFixture.Key, null, null).Service.EnsureConfiguration()).Message);

            // Only the graph key is set: the checks pass and the key serves lookups. The
            // deprecation warning is logged once, although EnsureConfiguration runs twice.
            var (service, logs) = Create(null, GraphServerFixture.Key, _server.Address);
            service.EnsureConfiguration();
            service.EnsureConfiguration();
            Assert.Equal("Price list", (await service.GetAssetMetadata(PriceList)).Title);
            Assert.Single(logs.GetSnapshot(), log => log.Level == LogLevel.Warning && log.Message.Contains("deprecated"));
        }

        [Fact]
        public async Task QueriesPreferTheCmpKeyAndReadFailuresAsNotFound()
        {
            // The CMP key is used when both keys are set, so the wrong graph key does not stop the
            // lookup.
            Assert.NotNull(await Create(GraphServerFixture.Key, "wrong-key", _server.Address).Service.GetAssetMetadata(PriceList));

            // A refused key gives null rather than an exception, and the logged error names the
            // setting the key came from.
            var (refused, refusedLogs) = Create("wrong-key", GraphServerFixture.Key, _server.Address);
            Assert.Null(await refused.GetAssetMetadata(PriceList, DAMAssetType.File));
            Assert.Contains("KeySource: EPiServer:Cms:CMPGraph:SingleKey", refusedLogs.LatestRecord.Message);

            // Binding port 0 and stopping at once yields a port nothing listens on, so the
            // connection fails; this too gives null and logs the graph key's source.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var (unreachable, unreachableLogs) = Create(null, GraphServerFixture.Key, $"http://127.0.0.1:{closedPort}/");
            Assert.Null(await unreachable.GetAssetMetadata(PriceList, DAMAssetType.File));
            Assert.Contains("KeySource: Optimizely:ContentGraph:SingleKey", unreachableLogs.LatestRecord.Message);
        }

        /// <summary>
        /// Builds a fresh provider from in-memory settings; a null argument leaves that setting
        /// without a value, and the fake log collector records what the service logs.
        /// </summary>
        private static (IDAMAssetMetadataService Service, FakeLogCollector Logs) Create(string cmpKey, string graphKey, string gateway)
        {
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["EPiServer:Cms:CMPGraph:SingleKey"] = cmpKey,
                ["Optimizely:ContentGraph:SingleKey"] = graphKey,
                ["Optimizely:ContentGraph:GatewayAddress"] = gateway
            }).Build();
            var services = new ServiceCollection()
                .AddLogging(logging => logging.AddFakeLogging())
                .AddGraphAssetMetadataService(configuration)
                .BuildServiceProvider();
            return (services.GetRequiredService<IDAMAssetMetadataService>(), services.GetFakeLogCollector());
        }
    }
}
