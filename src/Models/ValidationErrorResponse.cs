/*
 * Targets for deserializing an API validation error reply: a message plus a list of errors, each
 * with a type, a location path, a message text and the input.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace NorreRio.Models
{
    public class ValidationErrorResponse
    {
        public string Message { get; set; }
        public List<ValidationError> Errors { get; set; }
    }

    public class ValidationError
    {
        public string Type { get; set; }

        [JsonProperty("loc")]
        public string[] Loc { get; set; }

        [JsonProperty("msg")]
        public string Msg { get; set; }

        [JsonProperty("input")]
        public string Input { get; set; }
    }
}
