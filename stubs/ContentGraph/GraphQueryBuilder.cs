/*
 * Stand-in for the graph client's query builder. ForType records the type, search, field paths,
 * limit and total of one query as JSON; GetResultAsync posts it to GatewayAddress with SingleKey
 * in the X-Single-Key header and reads the JSON answer.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using EPiServer.ContentGraph.Api.Filters;
using EPiServer.ContentGraph.Api.Result;
using EPiServer.ContentGraph.Configuration;
using Microsoft.Extensions.Options;

namespace EPiServer.ContentGraph.Api.Querying
{
    public class GraphQueryBuilder
    {
        private readonly OptiGraphOptions _options;
        private readonly IHttpClientFactory _httpClientFactory;
        private string _body;

        public GraphQueryBuilder(IOptions<OptiGraphOptions> options, IHttpClientFactory httpClientFactory)
        {
            _options = options.Value;
            _httpClientFactory = httpClientFactory;
        }

        internal JsonObject Query { get; } = new JsonObject();

        public TypeQuery<T> ForType<T>()
        {
            return new TypeQuery<T>(this);
        }

        public GraphQueryBuilder BuildQueries()
        {
            _body = Query.ToJsonString();
            return this;
        }

        /// <summary>
        /// This stub posts the query as a plain JSON object with the type, search, field paths,
        /// limit and total, unlike the real client, which sends GraphQL queries to the graph.
        /// </summary>
        public async Task<GraphResult> GetResultAsync()
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _options.GatewayAddress)
            {
                Content = new StringContent(_body, Encoding.UTF8, "application/json")
            };
            request.Headers.TryAddWithoutValidation("X-Single-Key", _options.SingleKey);
            using var response = await _httpClientFactory.CreateClient().SendAsync(request);
            return new GraphResult(JsonNode.Parse(await response.Content.ReadAsStringAsync()));
        }
    }

    public class TypeQuery<T>
    {
        private readonly GraphQueryBuilder _builder;
        private readonly JsonArray _fields = new JsonArray();

        internal TypeQuery(GraphQueryBuilder builder)
        {
            _builder = builder;
            builder.Query["type"] = typeof(T).Name;
            builder.Query["fields"] = _fields;
        }

        public TypeQuery<T> Search(StringFilterOperators filter)
        {
            _builder.Query["search"] = JsonNode.Parse(filter.Query);
            return this;
        }

        public TypeQuery<T> Fields(params Expression<Func<T, object>>[] fields)
        {
            foreach (var field in fields)
            {
                _fields.Add(PathOf(field.Body));
            }
            return this;
        }

        public TypeQuery<T> NestedFields<TNested>(Expression<Func<T, IEnumerable<TNested>>> path, params Expression<Func<TNested, object>>[] fields)
        {
            foreach (var field in fields)
            {
                _fields.Add(PathOf(path.Body) + "." + PathOf(field.Body));
            }
            return this;
        }

        public TypeQuery<T> Limit(int limit)
        {
            _builder.Query["limit"] = limit;
            return this;
        }

        public TypeQuery<T> Total()
        {
            _builder.Query["total"] = true;
            return this;
        }

        public GraphQueryBuilder ToQuery()
        {
            return _builder;
        }

        /// <summary>
        /// The dotted member path of x => x.A.B, through the boxing of value types.
        /// </summary>
        private static string PathOf(Expression expression)
        {
            return expression switch
            {
                UnaryExpression unary => PathOf(unary.Operand),
                MemberExpression { Expression: MemberExpression parent } member => PathOf(parent) + "." + member.Member.Name,
                MemberExpression member => member.Member.Name,
                _ => throw new ArgumentException($"Not a member path: {expression}")
            };
        }
    }
}
