/*
 * One named argument of a call, serialized with its name under "n" and its value under "v".
 */
using Think.Json;

namespace Think.RPC.Client.Primitives
{
    [JsonObject]
    public class ApiCallArguments
    {
        [JsonMember(Name = "n")]
        public virtual string Name { get; set; }

        [JsonMember(Name = "v")]
        public virtual object Value { get; set; }
    }
}
