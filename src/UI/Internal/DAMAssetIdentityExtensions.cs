/*
 * Reads the guid of a DAMAssetIdentity.
 */
using System;
using EPiServer.Cms.WelcomeIntegration.UI;

namespace EPiServer.Cms.WelcomeIntegration.UI.Internal
{
    public static class DAMAssetIdentityExtensions
    {
        /// <summary>
        /// Parses the identity's id; false when it is no guid.
        /// </summary>
        public static bool TryGetAssetGuid(this DAMAssetIdentity identity, out Guid guid)
        {
            return Guid.TryParse(identity.Id, out guid);
        }
    }
}
