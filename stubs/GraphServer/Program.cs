/*
 * Stand-in for the content graph service. It answers the graph client stand-in's queries, posted
 * as JSON to "/", from a JSON data file that maps each type name to its records. Settings from the
 * command line: --key, the single key it accepts; --data, the data file (default: sample.json
 * beside it); --urls, where it listens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

GraphServer.Create(args).Run();

public static class GraphServer
{
    /// <summary>
    /// Builds the server from command-line style arguments; the caller starts it.
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var key = builder.Configuration["key"];
        var dataFile = builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "sample.json");
        var data = JsonNode.Parse(File.ReadAllText(dataFile)).AsObject();
        var app = builder.Build();
        app.MapPost("/", (HttpRequest request, JsonObject query) => Answer(data, request.Headers["X-Single-Key"] == key, query));
        return app;
    }

    private static JsonObject Answer(JsonObject data, bool keyAccepted, JsonObject query)
    {
        var type = (string)query["type"];
        if (!keyAccepted)
        {
            return Error("The single key is not accepted");
        }
        if (type == null || data[type] is not JsonArray records)
        {
            return Error($"Unknown type: {type}");
        }

        // Records with a text value, their own or a nested one, that contains the contains value
        // or equals one of the in values, ignoring case.
        var contains = (string)query["search"]?["contains"];
        var anyOf = query["search"]?["in"]?.AsArray().Select(value => (string)value).ToArray();
        var matches = records.Where(record => Texts(record).Any(text =>
                (contains != null && text.Contains(contains, StringComparison.OrdinalIgnoreCase))
                || (anyOf != null && anyOf.Contains(text, StringComparer.OrdinalIgnoreCase))))
            .ToList();

        var fields = query["fields"].AsArray().Select(field => ((string)field).Split('.')).ToList();
        var items = matches.Take((int)query["limit"]).Select(record =>
        {
            var item = new JsonObject();
            fields.ForEach(path => Copy(record, item, path, 0));
            return (JsonNode)item;
        });

        var content = new JsonObject { ["items"] = new JsonArray(items.ToArray()) };
        if ((bool?)query["total"] == true)
        {
            content["total"] = matches.Count;
        }
        return new JsonObject { ["data"] = new JsonObject { [type] = content } };
    }

    private static JsonObject Error(string message)
    {
        return new JsonObject { ["errors"] = new JsonArray(new JsonObject { ["message"] = message }) };
    }

    private static IEnumerable<string> Texts(JsonNode node)
    {
        return node switch
        {
            JsonObject obj => obj.SelectMany(property => Texts(property.Value)),
            JsonArray list => list.SelectMany(Texts),
            JsonValue value when value.TryGetValue(out string text) => new[] { text },
            _ => Enumerable.Empty<string>()
        };
    }

    /// <summary>
    /// Copies the field at path[i..] of from into to; a list copies the rest of the path from each
    /// of its items.
    /// </summary>
    private static void Copy(JsonNode from, JsonObject to, string[] path, int i)
    {
        var name = path[i];
        var value = (from as JsonObject)?[name];
        if (value == null)
        {
            return;
        }
        if (i == path.Length - 1)
        {
            to[name] = value.DeepClone();
        }
        else if (value is JsonArray list)
        {
            if (to[name] is not JsonArray copies)
            {
                to[name] = copies = new JsonArray(list.Select(_ => (JsonNode)new JsonObject()).ToArray());
            }
            for (var k = 0; k < list.Count; k++)
            {
                Copy(list[k], copies[k].AsObject(), path, i + 1);
            }
        }
        else
        {
            if (to[name] is not JsonObject copy)
            {
                to[name] = copy = new JsonObject();
            }
            Copy(value, copy, path, i + 1);
        }
    }
}
