/*
 * Stand-in for the graph client's string filter: Query is its JSON form, which the query carries
 * to the graph, {"contains":"..."} or {"in":["...", ...]}.
 */
using System.Text.Json;

namespace EPiServer.ContentGraph.Api.Filters
{
    public class StringFilterOperators
    {
        public string Query { get; private set; }

        public StringFilterOperators Contains(string value)
        {
            Query = JsonSerializer.Serialize(new { contains = value });
            return this;
        }

        public StringFilterOperators In(params string[] values)
        {
            Query = JsonSerializer.Serialize(new { @in = values });
            return this;
        }
    }
}
