/*
 * The graph's asset records, with the fields that the asset metadata queries request.
 */
using System;
using System.Collections.Generic;

namespace EPiServer.Cms.WelcomeIntegration.Graph.generated
{
    public class PublicAsset
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
        public string MimeType { get; set; }
        public string Description { get; set; }
        public DateTime DateModified { get; set; }
    }

    /// <summary>
    /// Width and Height stay text here, unlike the int sizes of RenditionProperty.
    /// </summary>
    public class PublicImageAsset : PublicAsset
    {
        public string Width { get; set; }
        public string Height { get; set; }
        public string AltText { get; set; }
        public FocalPointProperty FocalPoint { get; set; }
        public IEnumerable<RenditionProperty> Renditions { get; set; }
    }

    public class PublicVideoAsset : PublicAsset
    {
        public string AltText { get; set; }
        public IEnumerable<RenditionProperty> Renditions { get; set; }
    }

    public class PublicRawFileAsset : PublicAsset
    {
    }

    public class FocalPointProperty
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    public class RenditionProperty
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }
}
