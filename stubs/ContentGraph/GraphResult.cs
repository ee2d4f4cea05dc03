/*
 * Stand-in for the graph client's results: an answer {"data":{"<Type>":{"items":[...]}}} or
 * {"errors":[{"message":"..."}]}.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EPiServer.ContentGraph.Api
{
    public class GraphError
    {
        public string Message { get; set; }
    }
}

namespace EPiServer.ContentGraph.Api.Result
{
    public class GraphResult
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        private readonly JsonNode _data;

        public GraphResult(JsonNode answer)
        {
            _data = answer["data"];
            Errors = answer["errors"]?.Deserialize<List<GraphError>>(JsonOptions);
        }

        public IEnumerable<GraphError> Errors { get; }

        /// <summary>
        /// The answer's items for T, read as T; null when the answer holds no data for T.
        /// </summary>
        public GraphContent<T> GetContent<T>()
        {
            var items = _data?[typeof(T).Name]?["items"];
            return items == null ? null : new GraphContent<T> { Hits = items.Deserialize<List<T>>(JsonOptions) };
        }
    }

    public class GraphContent<T>
    {
        public IEnumerable<T> Hits { get; set; }
    }
}
