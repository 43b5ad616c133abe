using System.Collections.Generic;
using System.Text.Json.Serialization;
using Calsara.Models;

namespace Calsara.Helpers
{
    [JsonSerializable(typeof(Dictionary<string, SoundClip>))]
    public partial class SoundClipManagerContext : JsonSerializerContext
    {
    }
}
