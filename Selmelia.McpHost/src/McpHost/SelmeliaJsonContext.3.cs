using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selmelia.McpHost;

[JsonSourceGenerationOptions(JsonSerializerDefaults.Web, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, WriteIndented = false)]
[JsonSerializable(typeof(CliJsonEnvelope))]
[JsonSerializable(typeof(SelmeliaToolEnvelope))]
[JsonSerializable(typeof(CliTransportFailureData))]
[JsonSerializable(typeof(CliResultsData))]
[JsonSerializable(typeof(CliElapsedData))]
[JsonSerializable(typeof(FindFilesResponseData))]
[JsonSerializable(typeof(CopyFileResponseData))]
[JsonSerializable(typeof(PipelineResponseData))]
[JsonSerializable(typeof(Dictionary<string, System.Text.Json.JsonElement>))]
[JsonSerializable(typeof(List<string>))]
[JsonSerializable(typeof(string))]
[JsonSerializable(typeof(int))]
[JsonSerializable(typeof(bool))]
internal sealed partial class SelmeliaJsonContext : JsonSerializerContext
{
}
