/*
 * Resolves the metadata of digital assets by their ids.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EPiServer.Cms.WelcomeIntegration.UI;

namespace EPiServer.Cms.WelcomeIntegration.Core.Internal
{
    public interface IDAMAssetMetadataService
    {
        /// <summary>
        /// Gets the metadata of the asset with this id, looking only at the given type when one is
        /// given; null when nothing matched.
        /// </summary>
        Task<DamAssetInfo> GetAssetMetadata(string id, DAMAssetType? assetType = null);

        /// <summary>
        /// Gets the metadata of the asset with this id, of any type; null when nothing matched.
        /// </summary>
        Task<DamAssetInfo> GetAssetMetadata(Guid id);

        /// <summary>
        /// Gets the metadata of the asset with this id and, when given, this type.
        /// </summary>
        Task<DamAssetInfo> GetAssetMetadata(Guid id, DAMAssetType? assetType);

        /// <summary>
        /// Gets the metadata of the original asset when its id is given, else of the asset with this id.
        /// </summary>
        Task<DamAssetInfo> GetAssetMetadata(Guid id, DAMAssetType? assetType, Guid? originalAssetId);

        /// <summary>
        /// Gets the metadata of several assets at once, keyed by their guids.
        /// </summary>
        Task<IDictionary<Guid, DamAssetInfo>> GetAssetMetadata(IList<DAMAssetIdentity> assetIdentities);

        /// <summary>
        /// Throws an <see cref="ArgumentException"/> when the settings the lookups need are missing.
        /// </summary>
        void EnsureConfiguration();
    }
}
