/*
 * Supplies System.Text.Json with serialization metadata for the types listed in GetTypeInfo:
 * several record-like types, the lists and dictionary they use, and the primitives inside them. A
 * serializer asks the context for a type through GetTypeInfo, which compares the type against a
 * fixed set and passes the caller's options to the matching Create_ method, or returns null.
 * Default is the shared instance; it is bound to a copy of s_defaultOptions, which use web
 * conventions, leave out null members and write compact output. The PropName_ fields hold property
 * names that are escaped once, when the class initializes, and reused on every write. The
 * nullability-mismatch warning CS8765 is suppressed for the whole file and restored at its end.
 */
#pragma warning disable CS8765
#nullable enable

namespace Selmelia.McpHost
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    internal sealed partial class SelmeliaJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// JsonSerializerDefaults.Web turns on camelCase property naming and case-insensitive name
        /// matching on read, and it allows numbers to be read from JSON strings. WhenWritingNull
        /// drops members whose value is null instead of writing them. For example, a null string or
        /// an empty long? is absent from the output, not written as "x": null. Value-type members
        /// that hold 0 or false are still written.
        /// </summary>
        private static readonly global::System.Text.Json.JsonSerializerOptions s_defaultOptions = new(global::System.Text.Json.JsonSerializerDefaults.Web)
        {
            DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = false,
        };

        /// <summary>
        /// Created once and shared. The context is given a new JsonSerializerOptions copied from
        /// s_defaultOptions rather than the static instance itself, so s_defaultOptions stays
        /// separate from the options object this context is bound to.
        /// </summary>
        public static global::Selmelia.McpHost.SelmeliaJsonContext Default { get; } = new global::Selmelia.McpHost.SelmeliaJsonContext(new global::System.Text.Json.JsonSerializerOptions(s_defaultOptions));

        /// <summary>
        /// Explicit IJsonTypeInfoResolver implementation, so it is reached through the interface
        /// and not as a public member of the class. The match uses exact Type equality, so a
        /// derived class or a different collection type does not match. IReadOnlyList&lt;string&gt;
        /// and List&lt;string&gt; each need their own branch. The options argument is the one
        /// supplied by the caller, not necessarily Default's, and it is passed unchanged to the
        /// Create_ method.
        /// </summary>
        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver.GetTypeInfo(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            // The branches test distinct types, so at most one can match. Their order affects only
            // how many comparisons run before a match, not which metadata comes back.
            if (type == typeof(bool))
            {
                return Create_Boolean(options);
            }

            if (type == typeof(double))
            {
                return Create_Double(options);
            }

            // Nullable value types are separate Type objects from their underlying types.
            // typeof(double?) matches here and not in the double branch above. Only double?, long?
            // and JsonElement? have branches, so a request for int? gets null even though int is
            // handled.
            if (type == typeof(double?))
            {
                return Create_NullableDouble(options);
            }

            if (type == typeof(global::Selmelia.McpHost.CliElapsedData))
            {
                return Create_CliElapsedData(options);
            }

            if (type == typeof(global::Selmelia.McpHost.CliJsonEnvelope))
            {
                return Create_CliJsonEnvelope(options);
            }

            if (type == typeof(global::Selmelia.McpHost.CliResultsData))
            {
                return Create_CliResultsData(options);
            }

            if (type == typeof(global::Selmelia.McpHost.CliTransportFailureData))
            {
                return Create_CliTransportFailureData(options);
            }

            if (type == typeof(global::Selmelia.McpHost.SelmeliaToolEnvelope))
            {
                return Create_SelmeliaToolEnvelope(options);
            }

            if (type == typeof(global::Selmelia.McpHost.CopyFileResponseData))
            {
                return Create_CopyFileResponseData(options);
            }

            if (type == typeof(global::Selmelia.McpHost.FindFilesItemData))
            {
                return Create_FindFilesItemData(options);
            }

            if (type == typeof(global::Selmelia.McpHost.FindFilesResponseData))
            {
                return Create_FindFilesResponseData(options);
            }

            if (type == typeof(global::Selmelia.McpHost.PipelineResponseData))
            {
                return Create_PipelineResponseData(options);
            }

            if (type == typeof(global::Selmelia.McpHost.PipelineResultData))
            {
                return Create_PipelineResultData(options);
            }

            if (type == typeof(global::Selmelia.McpHost.PipelineStepResultData))
            {
                return Create_PipelineStepResultData(options);
            }

            // Dictionary keyed by string with JsonElement values. Each value keeps its raw JSON
            // shape, so members of any form round-trip without a concrete target type.
            if (type == typeof(global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>))
            {
                return Create_DictionaryStringJsonElement(options);
            }

            // An interface type is matched as itself. A member declared as IReadOnlyList<string>
            // resolves here, while one declared as List<string> resolves to the List<string>
            // branch further down.
            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<string>))
            {
                return Create_IReadOnlyListString(options);
            }

            // The three generic List branches cover the element types handled above. A list of any
            // other element type does not match and falls through to null.
            if (type == typeof(global::System.Collections.Generic.List<global::Selmelia.McpHost.FindFilesItemData>))
            {
                return Create_ListFindFilesItemData(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::Selmelia.McpHost.PipelineResultData>))
            {
                return Create_ListPipelineResultData(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::Selmelia.McpHost.PipelineStepResultData>))
            {
                return Create_ListPipelineStepResultData(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<string>))
            {
                return Create_ListString(options);
            }

            // DateTime and the JsonElement forms below are leaf types for members of the types
            // handled above. The nullable JsonElement gets its own branch, in the same way as
            // double? and long?.
            if (type == typeof(global::System.DateTime))
            {
                return Create_DateTime(options);
            }

            if (type == typeof(global::System.Text.Json.JsonElement))
            {
                return Create_JsonElement(options);
            }

            if (type == typeof(global::System.Text.Json.JsonElement?))
            {
                return Create_NullableJsonElement(options);
            }

            if (type == typeof(int))
            {
                return Create_Int32(options);
            }

            if (type == typeof(long))
            {
                return Create_Int64(options);
            }

            if (type == typeof(long?))
            {
                return Create_NullableInt64(options);
            }

            if (type == typeof(string))
            {
                return Create_String(options);
            }

            // Null tells System.Text.Json that this context has no metadata for the requested
            // type. The serializer then tries any other configured resolver, or reports the type
            // as unsupported if none supplies one.
            return null;
        }

        /// <summary>
        /// JsonEncodedText.Encode escapes each name once, during static initialization. Writers can
        /// then emit the stored UTF-8 bytes without escaping the name again on every call. The
        /// literals are already camelCase, which matches the naming convention of the web defaults.
        /// </summary>
        private static readonly global::System.Text.Json.JsonEncodedText PropName_totalElapsedMs = global::System.Text.Json.JsonEncodedText.Encode("totalElapsedMs");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_command = global::System.Text.Json.JsonEncodedText.Encode("command");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_success = global::System.Text.Json.JsonEncodedText.Encode("success");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_exitCode = global::System.Text.Json.JsonEncodedText.Encode("exitCode");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_licenseType = global::System.Text.Json.JsonEncodedText.Encode("licenseType");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_warnings = global::System.Text.Json.JsonEncodedText.Encode("warnings");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_errors = global::System.Text.Json.JsonEncodedText.Encode("errors");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_data = global::System.Text.Json.JsonEncodedText.Encode("data");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_results = global::System.Text.Json.JsonEncodedText.Encode("results");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_transportFailure = global::System.Text.Json.JsonEncodedText.Encode("transportFailure");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_resolvedCliPath = global::System.Text.Json.JsonEncodedText.Encode("resolvedCliPath");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_stderr = global::System.Text.Json.JsonEncodedText.Encode("stderr");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_stdout = global::System.Text.Json.JsonEncodedText.Encode("stdout");
        /// <summary>
        /// Each field name repeats its JSON text after the PropName_ prefix, so PropName_sourcePath
        /// holds "sourcePath". A property renamed in JSON needs both the literal and the field name
        /// updated to keep the two in step.
        /// </summary>
        private static readonly global::System.Text.Json.JsonEncodedText PropName_sourcePath = global::System.Text.Json.JsonEncodedText.Encode("sourcePath");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_destinationPath = global::System.Text.Json.JsonEncodedText.Encode("destinationPath");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_outputDisposition = global::System.Text.Json.JsonEncodedText.Encode("outputDisposition");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_sizeBytes = global::System.Text.Json.JsonEncodedText.Encode("sizeBytes");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_path = global::System.Text.Json.JsonEncodedText.Encode("path");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_name = global::System.Text.Json.JsonEncodedText.Encode("name");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_type = global::System.Text.Json.JsonEncodedText.Encode("type");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_fileExtension = global::System.Text.Json.JsonEncodedText.Encode("fileExtension");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_lastWriteTimeUtc = global::System.Text.Json.JsonEncodedText.Encode("lastWriteTimeUtc");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_fileCategory = global::System.Text.Json.JsonEncodedText.Encode("fileCategory");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_detectedTab = global::System.Text.Json.JsonEncodedText.Encode("detectedTab");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_items = global::System.Text.Json.JsonEncodedText.Encode("items");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_returnedCount = global::System.Text.Json.JsonEncodedText.Encode("returnedCount");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_truncated = global::System.Text.Json.JsonEncodedText.Encode("truncated");
        /// <summary>
        /// The names run on through "retry". Each entry is only a name; which properties write it
        /// depends on the code that uses these fields.
        /// </summary>
        private static readonly global::System.Text.Json.JsonEncodedText PropName_input = global::System.Text.Json.JsonEncodedText.Encode("input");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_finalOutput = global::System.Text.Json.JsonEncodedText.Encode("finalOutput");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_error = global::System.Text.Json.JsonEncodedText.Encode("error");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_steps = global::System.Text.Json.JsonEncodedText.Encode("steps");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_index = global::System.Text.Json.JsonEncodedText.Encode("index");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_kind = global::System.Text.Json.JsonEncodedText.Encode("kind");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_tool = global::System.Text.Json.JsonEncodedText.Encode("tool");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_outputFormat = global::System.Text.Json.JsonEncodedText.Encode("outputFormat");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_output = global::System.Text.Json.JsonEncodedText.Encode("output");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_retry = global::System.Text.Json.JsonEncodedText.Encode("retry");
    }
}
#pragma warning restore CS8765
#nullable restore
