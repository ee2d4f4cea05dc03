/*
 * The metadata of one digital asset, as GraphAssetMetadataService maps it from a graph record and,
 * where one matched, its rendition.
 */
using System.Collections.Generic;

namespace EPiServer.Cms.WelcomeIntegration.Core
{
    /// <summary>
    /// Width and Height are text, as image records carry them. The tests expect a lookup by a
    /// rendition's id to return the owning asset's AssetId along with the rendition's Url and size,
    /// such as 1920 and 800 turned into text. So these fields do not always describe the asset
    /// itself.
    /// </summary>
    public class DamAssetInfo
    {
        public string AssetId { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
        public string MimeType { get; set; }
        public string Description { get; set; }
        public string Width { get; set; }
        public string Height { get; set; }
        public string VersionId { get; set; }
        public string AltText { get; set; }
        public DamAssetFocalPoint FocalPoint { get; set; }
        public IEnumerable<DamAssetRendition> Renditions { get; set; }
    }

    public class DamAssetFocalPoint
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    public class DamAssetRendition
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }
}
