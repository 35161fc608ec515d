namespace Selmelia.McpHost;

[System.Text.Json.Serialization.JsonSerializable(typeof(CliJsonEnvelope))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SelmeliaToolEnvelope))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CliTransportFailureData))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CliResultsData))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CliElapsedData))]
[System.Text.Json.Serialization.JsonSerializable(typeof(FindFilesResponseData))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CopyFileResponseData))]
[System.Text.Json.Serialization.JsonSerializable(typeof(PipelineResponseData))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Dictionary<string, System.Text.Json.JsonElement>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(List<string>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(string))]
[System.Text.Json.Serialization.JsonSerializable(typeof(int))]
[System.Text.Json.Serialization.JsonSerializable(typeof(bool))]
[System.Text.Json.Serialization.JsonSourceGenerationOptions(
    System.Text.Json.JsonSerializerDefaults.Web,
    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    WriteIndented = false)]
internal sealed partial class SelmeliaJsonContext : System.Text.Json.Serialization.JsonSerializerContext
{
}
