/*
 * Turns a graph error into the text that is logged.
 */
using EPiServer.ContentGraph.Api;

namespace EPiServer.Cms.WelcomeIntegration.Graph.Extensions
{
    internal static class GraphErrorExtensions
    {
        public static string ToErrorMessage(this GraphError error)
        {
            return error.Message;
        }
    }
}
