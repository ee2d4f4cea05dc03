/*
 * Names one digital asset: its id as text and, where known, its type.
 */
namespace EPiServer.Cms.WelcomeIntegration.UI
{
    public enum DAMAssetType
    {
        Image,
        Video,
        File
    }

    public class DAMAssetIdentity
    {
        public string Id { get; set; }
        public DAMAssetMetadata Metadata { get; set; }
    }

    public class DAMAssetMetadata
    {
        public DAMAssetType? Type { get; set; }
    }
}
