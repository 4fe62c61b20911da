/*
 * Describes one remote call: only the method name and the argument list are serialized, under the
 * short keys "m" and "p", while the id, transport settings, headers and local data stay out of the
 * JSON. The content type starts as "application/json". FromJson rebuilds the serialized part from
 * text and leaves every other property at its default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Think.Json;

namespace Think.RPC.Client.Primitives
{
    [JsonObject]
    public class ApiCall
    {
        [JsonMember(Name = "m")]
        public virtual string Method { get; set; }

        [JsonMember(Name = "p")]
        public virtual ApiCallArguments[] Arguments { get; set; }

        [JsonIgnore]
        public virtual Guid Id { get; set; }

        [JsonIgnore]
        public virtual bool? Unsecure { get; set; }

        [JsonIgnore]
        public virtual string HttpMethod { get; set; }

        [JsonIgnore]
        public virtual string Uri { get; set; }

        [JsonIgnore]
        public virtual IEnumerable<KeyValuePair<string, string>> Headers { get; set; }

        [JsonIgnore]
        public virtual object LocalData { get; set; }

        [JsonIgnore]
        public string Accept { get; set; }

        [JsonIgnore]
        public string ContentType { get; set; } = "application/json";

        public static ApiCall FromJson(string j)
        {
            // Any text that does not parse to a JSON object yields null.
            var d = SimpleJson.DeserializeObject(j) as JsonObject;

            if (d == null)
                return null;

            var c = new ApiCall()
            {
                Method = d.ContainsKey("m") ? d["m"]?.ToString() : string.Empty
            };

            // Arguments are read from "p", or from "a" when "p" is absent; for example
            // {"m":"Sum","a":[{"n":"x","v":1}]} gives Method "Sum" and one argument x with value
            // 1.
            var a = (d.ContainsKey("p") ? d["p"] : d.ContainsKey("a") ? d["a"] : null) as JsonArray;

            // When neither key holds an array, Arguments stays null.
            if (a != null)
                c.Arguments = a.Cast<JsonObject>().Select(x => new ApiCallArguments()
                {
                    Name = x.ContainsKey("n") ? x["n"]?.ToString() : string.Empty,
                    Value = x.ContainsKey("v") ? x["v"] : null
                }).ToArray();

            return c;
        }
    }
}
