using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace RankedPeak.Models
{
    /// <summary>Wie ein Lauf endete; geht beim Namen an den Server.</summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum RunResult
    {
        Completed,
        Died,
        Aborted
    }
}
