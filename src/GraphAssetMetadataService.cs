/*
 * Resolves digital asset metadata by querying a content graph service for image, video and raw
 * file records, then mapping the matching record or rendition into a DamAssetInfo. Single lookups
 * go through GetAssetMetadataByType, which tries Image, then Video, then File when no type is
 * given. Batch lookups group ids per type and send at most one query per type. Every query is
 * built by GetGraphQueryBuilder, which applies the key choice of ConfigureGraphOptions to a clone
 * of the shared options, and runs through ExecuteAssetQuery, which logs failures and turns them
 * into empty results. The only mutable shared state is the fallback-warning flag, which is flipped
 * atomically so the warning is logged once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using EPiServer.Cms.WelcomeIntegration.Core;
using EPiServer.Cms.WelcomeIntegration.Core.Internal;
using EPiServer.Cms.WelcomeIntegration.Graph.Extensions;
using EPiServer.Cms.WelcomeIntegration.Graph.generated;
using EPiServer.Cms.WelcomeIntegration.UI;
using EPiServer.Cms.WelcomeIntegration.UI.Internal;
using EPiServer.ContentGraph.Api;
using EPiServer.ContentGraph.Api.Filters;
using EPiServer.ContentGraph.Api.Querying;
using EPiServer.ContentGraph.Api.Result;
using EPiServer.ContentGraph.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace EPiServer.Cms.WelcomeIntegration.Graph
{
    /// <summary>
    /// Implementation of <see cref="IDAMAssetMetadataService"/> using OptiGraph directly
    /// </summary>
    internal class GraphAssetMetadataService : IDAMAssetMetadataService
    {
        /// <summary>
        /// Reported as the key source when the CMP graph key is set; also named in the fallback
        /// warning.
        /// </summary>
        private const string CmpGraphSingleKeyConfigPath = "EPiServer:Cms:CMPGraph:SingleKey";
        private const string OptiGraphSingleKeyConfigPath = "Optimizely:ContentGraph:SingleKey";
        /// <summary>
        /// Key-source label written to logs when neither single key is set.
        /// </summary>
        private const string UnconfiguredKeyLabel = "unconfigured";

        private readonly CMPGraphOptions _cmpGraphOptions;
        private readonly OptiGraphOptions _optiGraphOptions;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger<GraphAssetMetadataService> _logger;
        /// <summary>
        /// Starts at 0 and becomes 1 once the fallback warning has been logged; it is an int so
        /// Interlocked.Exchange can flip it atomically.
        /// </summary>
        private int _fallbackWarningLogged = 0;

        public GraphAssetMetadataService(
            CMPGraphOptions cmpGraphOptions,
            OptiGraphOptions optiGraphOptions,
            IHttpClientFactory httpClientFactory,
            ILogger<GraphAssetMetadataService> logger)
        {
            // All four dependencies are required, and a null fails construction at once rather
            // than at the first query.
            _cmpGraphOptions = cmpGraphOptions ?? throw new ArgumentNullException(nameof(cmpGraphOptions));
            _optiGraphOptions = optiGraphOptions ?? throw new ArgumentNullException(nameof(optiGraphOptions));
            _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <inheritdoc />
        public async Task<DamAssetInfo> GetAssetMetadata(string id, DAMAssetType? assetType = null)
        {
            // Blank or whitespace ids return null without any graph call.
            if (string.IsNullOrWhiteSpace(id))
            {
                return null;
            }

            // With an explicit type only that type's query runs, so an image id requested as Video
            // comes back null.
            if (assetType.HasValue)
            {
                return await GetAssetMetadataByType(id, assetType.Value);
            }

            // No type provided: try Image first, then Video, then File.
            var result = await GetAssetMetadataByType(id, DAMAssetType.Image);
            // Each miss costs another round trip, so an untyped id that exists nowhere sends three
            // queries. Query errors also read as misses, because ExecuteAssetQuery returns empty
            // hits instead of throwing.
            if (result == null)
            {
                result = await GetAssetMetadataByType(id, DAMAssetType.Video);
            }

            if (result == null)
            {
                result = await GetAssetMetadataByType(id, DAMAssetType.File);
            }

            return result;
        }

        /// <inheritdoc />
        public async Task<DamAssetInfo> GetAssetMetadata(Guid id)
        {
            // Format "N" gives 32 hex digits with no hyphens, the same id form the batch overload
            // sends and compares.
            return await GetAssetMetadata(id.ToString("N", CultureInfo.InvariantCulture));
        }

        /// <inheritdoc />
        public async Task<DamAssetInfo> GetAssetMetadata(Guid id, DAMAssetType? assetType)
        {
            return await GetAssetMetadata(id.ToString("N", CultureInfo.InvariantCulture), assetType);
        }

        /// <inheritdoc />
        public async Task<DamAssetInfo> GetAssetMetadata(Guid id, DAMAssetType? assetType, Guid? originalAssetId)
        {
            // When originalAssetId is present it replaces id entirely, and id itself is never
            // looked up.
            return await GetAssetMetadata(originalAssetId ?? id, assetType);
        }

        /// <inheritdoc />
        public async Task<IDictionary<Guid, DamAssetInfo>> GetAssetMetadata(IList<DAMAssetIdentity> assetIdentities)
        {
            // Identities whose guid cannot be extracted are dropped here, so they are absent from
            // the returned dictionary rather than mapped to null.
            var requests = assetIdentities
                .Select(x => new
                {
                    Identity = x,
                    AssetGuid = x.TryGetAssetGuid(out var guid) ? guid : (Guid?)null,
                    AssetType = x.Metadata?.Type
                })
                .Where(x => x.AssetGuid.HasValue)
                .Select(x => new
                {
                    Id = x.AssetGuid.Value,
                    StringId = x.AssetGuid.Value.ToString("N", CultureInfo.InvariantCulture),
                    x.AssetType
                })
                .ToArray();

            var results = new Dictionary<Guid, DamAssetInfo>();
            // Empty input, or input with no usable guids, returns an empty dictionary without
            // querying.
            if (!requests.Any())
            {
                return results;
            }

            // Split the batch request per asset type so each index is only queried for matching ids.
            // Ids without a known type are queried in every index.
            var imageIds = requests.Where(x => x.AssetType == null || x.AssetType == DAMAssetType.Image)
                .Select(x => x.StringId).ToArray();
            var videoIds = requests.Where(x => x.AssetType == null || x.AssetType == DAMAssetType.Video)
                .Select(x => x.StringId).ToArray();
            var rawFileIds = requests.Where(x => x.AssetType == null || x.AssetType == DAMAssetType.File)
                .Select(x => x.StringId).ToArray();

            // The limit equals the number of ids in the list, allowing one hit per id. An untyped
            // id is counted in all three lists. The three queries are awaited one after another,
            // and an empty list skips its query entirely.
            List<PublicImageAsset> imageHits = imageIds.Any()
                ? (await QueryImageMetadata(new StringFilterOperators().In(imageIds), imageIds.Length)).ToList()
                : new List<PublicImageAsset>();
            List<PublicVideoAsset> videoHits = videoIds.Any()
                ? (await QueryVideoAssetMetadata(new StringFilterOperators().In(videoIds), videoIds.Length)).ToList()
                : new List<PublicVideoAsset>();
            List<PublicRawFileAsset> rawFileHits = rawFileIds.Any()
                ? (await QueryRawFileAssetMetadata(new StringFilterOperators().In(rawFileIds), rawFileIds.Length)).ToList()
                : new List<PublicRawFileAsset>();

            // Every surviving request gets an entry, null when nothing matched. Duplicate guids
            // write the same key, so the last one processed wins.
            foreach (var request in requests)
            {
                DamAssetInfo info = null;

                // A typed request looks only in its own type's hits, even if another list happens
                // to contain the id.
                switch (request.AssetType)
                {
                    case DAMAssetType.Image:
                    {
                        var (image, rendition) = SelectAsset(imageHits, request.StringId);
                        info = ParseAssetMetadata(image, rendition);
                        break;
                    }
                    case DAMAssetType.Video:
                    {
                        var (video, rendition) = SelectAsset(videoHits, request.StringId);
                        info = ParseAssetMetadata(video, rendition);
                        break;
                    }
                    case DAMAssetType.File:
                    {
                        var (rawFile, rendition) = SelectAsset(rawFileHits, request.StringId);
                        info = ParseAssetMetadata(rawFile, rendition);
                        break;
                    }
                    // Covers a null type and any other enum value, mirroring the Image, Video,
                    // File order of the single-id overload.
                    default:
                    {
                        // Type unknown: try image → video → raw file, preferring the first hit.
                        var (image, imageRendition) = SelectAsset(imageHits, request.StringId);
                        info = ParseAssetMetadata(image, imageRendition);
                        if (info == null)
                        {
                            var (video, videoRendition) = SelectAsset(videoHits, request.StringId);
                            info = ParseAssetMetadata(video, videoRendition);
                        }
                        if (info == null)
                        {
                            var (rawFile, rawRendition) = SelectAsset(rawFileHits, request.StringId);
                            info = ParseAssetMetadata(rawFile, rawRendition);
                        }

                        break;
                    }
                }

                // The indexer is used instead of Add, so repeated guids overwrite rather than
                // throw.
                results[request.Id] = info;
            }

            return results;
        }

        /// <inheritdoc />
        public void EnsureConfiguration()
        {
            // Either key passes this check. When both are set, ConfigureGraphOptions uses the CMP
            // key.
            if (string.IsNullOrWhiteSpace(_cmpGraphOptions.SingleKey)
                && string.IsNullOrWhiteSpace(_optiGraphOptions.SingleKey))
            {
                throw new ArgumentException("Invalid configuration for SingleKey");
            }

            // The gateway address always comes from the OptiGraph options, whichever key is used.
            if (string.IsNullOrWhiteSpace(_optiGraphOptions.GatewayAddress))
            {
                throw new ArgumentException("Invalid configuration for GatewayAddress");
            }

            // Reached only when the OptiGraph key alone is set, since the case with both keys
            // blank has already thrown.
            if (string.IsNullOrWhiteSpace(_cmpGraphOptions.SingleKey))
            {
                LogSingleKeyFallbackWarningOnce();
            }
        }

        private async Task<DamAssetInfo> GetAssetMetadataByType(string id, DAMAssetType assetType)
        {
            // Searches with Contains for one id, unlike the In filter of the batch path.
            // SelectAsset then keeps only a hit whose asset or rendition id equals the id,
            // ignoring case.
            var filter = new StringFilterOperators().Contains(id);

            // The query methods' default limit of 20 hits applies here.
            IEnumerable<PublicAsset> assetsHits = assetType switch
            {
                DAMAssetType.Image => await QueryImageMetadata(filter),
                DAMAssetType.Video => await QueryVideoAssetMetadata(filter),
                DAMAssetType.File => await QueryRawFileAssetMetadata(filter),
                _ => null
            };

            // Only an unknown enum value gives null here. Failed queries give an empty sequence,
            // which SelectAsset turns into a null asset and ParseAssetMetadata into a null result.
            if (assetsHits == null)
                return null;

            var (asset, rendition) = SelectAsset(assetsHits, id);
            return ParseAssetMetadata(asset, rendition);
        }

        /// <summary>
        /// Virtual, so a subclass can supply hits without a graph call. Rendition ids and sizes are
        /// fetched because SelectAsset matches ids against renditions and ParseAssetMetadata takes
        /// its url and size from a matched rendition.
        /// </summary>
        protected virtual async Task<IEnumerable<PublicImageAsset>> QueryImageMetadata(StringFilterOperators filterOperator, int limit = 20)
        {
            var query = GetGraphQueryBuilder()
                .ForType<PublicImageAsset>()
                .Search(filterOperator)
                .Fields(x => x.Id,
                    x => x.Title,
                    x => x.Url,
                    x => x.Width,
                    x => x.AltText,
                    x => x.Height,
                    x => x.MimeType,
                    x => x.Description,
                    x => x.DateModified)
                .NestedFields(x => x.Renditions, f => f.Id, f => f.Name, f => f.Height, f => f.Width, f => f.Url)
                .Fields(x => x.FocalPoint.X, x => x.FocalPoint.Y)
                .Limit(limit)
                .Total() // Required workaround for bug in ContentGraph-Client.
                .ToQuery()
                .BuildQueries();
            // Failures of any kind come back as an empty sequence, never as an exception.
            return await ExecuteAssetQuery<PublicImageAsset>(query, filterOperator, limit);
        }

        /// <summary>
        /// Unlike images, no asset-level width, height or focal point is requested, so a video's
        /// size is set only when a rendition matched.
        /// </summary>
        protected virtual async Task<IEnumerable<PublicVideoAsset>> QueryVideoAssetMetadata(StringFilterOperators filterOperator, int limit = 20)
        {
            var query = GetGraphQueryBuilder()
                .ForType<PublicVideoAsset>()
                .Search(filterOperator)
                .Fields(x => x.Id,
                    x => x.Title,
                    x => x.Url,
                    x => x.AltText,
                    x => x.MimeType,
                    x => x.Description,
                    x => x.DateModified)
                .NestedFields(x => x.Renditions, f => f.Id, f => f.Name, f => f.Height, f => f.Width, f => f.Url)
                .Limit(limit)
                .Total() // Required workaround for bug in ContentGraph-Client.
                .ToQuery()
                .BuildQueries();
            return await ExecuteAssetQuery<PublicVideoAsset>(query, filterOperator, limit);
        }

        /// <summary>
        /// Raw files carry no renditions, so only a direct id match can find them.
        /// </summary>
        protected virtual async Task<IEnumerable<PublicRawFileAsset>> QueryRawFileAssetMetadata(StringFilterOperators filterOperator, int limit = 20)
        {
            var query = GetGraphQueryBuilder()
                .ForType<PublicRawFileAsset>()
                .Search(filterOperator)
                .Fields(x => x.Id,
                    x => x.Title,
                    x => x.Url,
                    x => x.MimeType,
                    x => x.Description,
                    x => x.DateModified)
                .Limit(limit)
                .Total() // Required workaround for bug in ContentGraph-Client.
                .ToQuery()
                .BuildQueries();
            return await ExecuteAssetQuery<PublicRawFileAsset>(query, filterOperator, limit);
        }

        /// <summary>
        /// Never throws. A null response, GraphQL errors, missing hits and exceptions are each
        /// logged with the filter and key source, then return an empty sequence, so callers cannot
        /// tell a failure from no match.
        /// </summary>
        internal async Task<IEnumerable<T>> ExecuteAssetQuery<T>(GraphQueryBuilder query, StringFilterOperators filterOperator, int limit)
            where T : PublicAsset
        {
            // Worked out before the call, so every log line below names the configuration key the
            // query was authenticated with.
            var keySource = GetSingleKeySourceLabel();

            try
            {
                var result = await query.GetResultAsync();
                if (result == null)
                {
                    _logger.LogWarning("Failed to retrieve asset metadata from the graph for filter {Filter}. KeySource: {KeySource}", filterOperator.Query, keySource);
                    return Enumerable.Empty<T>();
                }

                // Any error discards the whole response, even if it also carried data.
                if (result.Errors != null && result.Errors.Any())
                {
                    var errorMessages = string.Join(" ", result.Errors.Select(e => e.ToErrorMessage()));
                    _logger.LogWarning("Failed to retrieve asset metadata from the graph. Error: {Error}, KeySource: {KeySource}", errorMessages, keySource);
                    return Enumerable.Empty<T>();
                }

                var queryResult = result.GetContent<T>();
                if (queryResult?.Hits == null)
                {
                    _logger.LogWarning(
                        "Asset metadata query returned no hits. Filter: {Filter}, Limit: {Limit}, KeySource: {KeySource}",
                        filterOperator.Query,
                        limit,
                        keySource);

                    return Enumerable.Empty<T>();
                }

                return queryResult.Hits;
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    ex,
                    "Exception during asset metadata query. Filter: {Filter}, Limit: {Limit}, KeySource: {KeySource}",
                    filterOperator.Query,
                    limit,
                    keySource);

                return Enumerable.Empty<T>();
            }
        }

        /// <summary>
        /// A null hit returns null, which is how "not found" reaches every public overload.
        /// </summary>
        private static DamAssetInfo ParseAssetMetadata(PublicAsset hit, RenditionProperty renditionOverride = null)
        {
            if (hit == null)
            {
                return null;
            }

            // A matched rendition's url and size take the place of the asset's own. VersionId is
            // the UTC modification time in yyyyMMddTHHmmssZ form, and a default DateTime yields
            // null. ToUniversalTime treats values of unspecified kind as local time.
            var result = new DamAssetInfo
            {
                AssetId = hit.Id,
                Title = hit.Title,
                Url = renditionOverride?.Url ?? hit.Url,
                MimeType = hit.MimeType,
                Description = hit.Description,
                Width = renditionOverride?.Width.ToString(CultureInfo.InvariantCulture),
                Height = renditionOverride?.Height.ToString(CultureInfo.InvariantCulture),
                VersionId = hit.DateModified != default(DateTime) ? hit.DateModified.ToUniversalTime().ToString("yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture) : null
            };

            // Raw files match no case and keep only the common fields, with no alt text or
            // renditions.
            switch (hit)
            {
                case PublicImageAsset image:
                    result.AltText = image.AltText;
                    // The image's own dimensions apply only without a rendition. result.Width is
                    // null on that path, so the outcome is the image's size or null.
                    if (renditionOverride == null)
                    {
                        result.Width = image.Width ?? result.Width;
                        result.Height = image.Height ?? result.Height;
                    }

                    result.FocalPoint = image.FocalPoint != null ? new DamAssetFocalPoint
                    {
                        X = image.FocalPoint.X,
                        Y = image.FocalPoint.Y
                    } : null;

                    // A deferred Select that re-projects the renditions each time the result is
                    // enumerated; a null list becomes empty.
                    result.Renditions = (image.Renditions ?? Enumerable.Empty<RenditionProperty>()).Select(x => new DamAssetRendition
                    {
                        Id = x.Id,
                        Height = x.Height,
                        Name = x.Name,
                        Url = x.Url,
                        Width = x.Width
                    });
                    break;
                case PublicVideoAsset video:
                    result.AltText = video.AltText;
                    result.Renditions = (video.Renditions ?? Enumerable.Empty<RenditionProperty>()).Select(x => new DamAssetRendition
                    {
                        Id = x.Id,
                        Height = x.Height,
                        Name = x.Name,
                        Url = x.Url,
                        Width = x.Width
                    });
                    break;
            }

            return result;
        }

        /// <summary>
        /// Prefers a hit whose own id matches, otherwise the first hit that owns a rendition with
        /// that id. For example, id "abc" matching rendition "abc" of asset "xyz" returns asset
        /// "xyz" with that rendition, so the info has AssetId "xyz" but the rendition's url.
        /// </summary>
        private static (T Asset, RenditionProperty Rendition) SelectAsset<T>(IEnumerable<T> hits, string id) where T : PublicAsset
        {
            var asset = hits.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase))
                        ?? hits.FirstOrDefault(x => (GetRenditions(x)?.Any(r => string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase))).GetValueOrDefault());

            // A direct asset match normally leaves this null, unless one of that asset's own
            // renditions also carries the id.
            var rendition = GetRenditions(asset)?.FirstOrDefault(r => string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase));

            return (asset, rendition);
        }

        /// <summary>
        /// Only image and video assets have renditions; raw files and other types give null, and
        /// callers treat null as none.
        /// </summary>
        private static IEnumerable<RenditionProperty> GetRenditions(PublicAsset asset)
        {
            return asset switch
            {
                PublicImageAsset image => image.Renditions,
                PublicVideoAsset video => video.Renditions,
                _ => null
            };
        }

        internal GraphQueryBuilder GetGraphQueryBuilder()
        {
            // ConfigureGraphOptions works on the result of Clone, not on _optiGraphOptions itself,
            // and a new builder is created for every query.
            var optiGraphOptions = (OptiGraphOptions)_optiGraphOptions.Clone();
            ConfigureGraphOptions(optiGraphOptions);

            var optionsWrapper = Options.Create(optiGraphOptions);
            return new GraphQueryBuilder(optionsWrapper, _httpClientFactory);
        }

        internal void ConfigureGraphOptions(OptiGraphOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            // Turned off for every query, whatever the shared options say.
            options.UseHmacKey = false;

            // The CMP key takes precedence and returns early, so no deprecation warning is logged.
            if (!string.IsNullOrWhiteSpace(_cmpGraphOptions.SingleKey))
            {
                options.SingleKey = _cmpGraphOptions.SingleKey;
                return;
            }

            // Otherwise the clone keeps its OptiGraph key and the fallback is reported. With
            // neither key set, the options stay as cloned.
            if (!string.IsNullOrWhiteSpace(_optiGraphOptions.SingleKey))
            {
                LogSingleKeyFallbackWarningOnce();
            }
        }

        /// <summary>
        /// Follows the same precedence as ConfigureGraphOptions, so the logged label matches the
        /// key actually used.
        /// </summary>
        internal string GetSingleKeySourceLabel()
        {
            if (!string.IsNullOrWhiteSpace(_cmpGraphOptions.SingleKey))
            {
                return CmpGraphSingleKeyConfigPath;
            }

            if (!string.IsNullOrWhiteSpace(_optiGraphOptions.SingleKey))
            {
                return OptiGraphSingleKeyConfigPath;
            }

            return UnconfiguredKeyLabel;
        }

        private void LogSingleKeyFallbackWarningOnce()
        {
            // Exchange returns the previous value, and only the first caller sees 0, so the
            // warning is logged once per instance even when calls run on several threads.
            if (Interlocked.Exchange(ref _fallbackWarningLogged, 1) == 0)
            {
                _logger.LogWarning(
                    "Falling back to {OptiGraphSingleKeyConfigPath} for CMP DAM Graph queries because {CmpGraphSingleKeyConfigPath} is not configured. " +
                    "This fallback is deprecated and will be removed in a future major version.",
                    OptiGraphSingleKeyConfigPath,
                    CmpGraphSingleKeyConfigPath);
            }
        }
    }
}
