namespace Calsara.Helpers
{
    using System.Text.Json.Serialization;

    [JsonSerializable(typeof(BackupManifest))]
    [JsonSerializable(typeof(RestoreRequest))]
    internal partial class BackupJsonContext : JsonSerializerContext
    {
    }
}
