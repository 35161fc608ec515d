/*
 * Defines the data shapes that the command-line layer reads and writes: Newtonsoft.Json records
 * for module status, file diagnosis, supported operations, tool availability, license status and
 * batch jobs, plus two in-memory types that have no JSON mapping. The JsonProperty attributes fix
 * the camelCase key names, and members marked NullValueHandling.Ignore are left out of the output
 * when null. A DiagnoseResult nests lists of CliSupportedOperation and CliDependencyAvailability,
 * and a CliJob carries an array of CliJobTask entries. CliOptionTopic copies its constructor
 * inputs into case-insensitive collections.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Linq;
using Newtonsoft.Json;

namespace Selmelia.CLI
{
    class ModuleStatus
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("installed")] public bool Installed { get; set; }
        [JsonProperty("bundled")] public bool Bundled { get; set; }
        [JsonProperty("downloadable")] public bool Downloadable { get; set; }
        [JsonProperty("availability")] public string Availability { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        [JsonProperty("category")] public string Category { get; set; }
        [JsonProperty("path", NullValueHandling = NullValueHandling.Ignore)] public string Path { get; set; }
        /// <summary>
        /// Starting with an empty list means a status built without aliases serializes as
        /// "aliases": [] rather than null.
        /// </summary>
        [JsonProperty("aliases")] public List<string> Aliases { get; set; } = new();
    }

    class DiagnoseResult
    {
        [JsonProperty("filePath")] public string FilePath { get; set; }
        [JsonProperty("fileName")] public string FileName { get; set; }
        /// <summary>
        /// Under default serializer settings, a null extension drops the key entirely, while a null
        /// FileCategory or DetectedTab is still written as null.
        /// </summary>
        [JsonProperty("fileExtension", NullValueHandling = NullValueHandling.Ignore)] public string FileExtension { get; set; }
        [JsonProperty("fileSizeBytes")] public long FileSizeBytes { get; set; }
        [JsonProperty("lastWriteTimeUtc")] public DateTime LastWriteTimeUtc { get; set; }
        [JsonProperty("fileCategory")] public string FileCategory { get; set; }
        [JsonProperty("detectedTab")] public string DetectedTab { get; set; }
        [JsonProperty("supportedOutputFormats")] public string[] SupportedOutputFormats { get; set; }
        /// <summary>
        /// Metadata is typed as object-valued, so the serializer writes each value according to its
        /// runtime type.
        /// </summary>
        [JsonProperty("metadata", NullValueHandling = NullValueHandling.Ignore)] public Dictionary<string, object> Metadata { get; set; }
        [JsonProperty("relevantToolAvailability")] public List<CliDependencyAvailability> RelevantToolAvailability { get; set; }

        /// <summary>
        /// When null, this key is omitted, unlike RelevantToolAvailability above, which carries no
        /// such setting and is written as null under default settings.
        /// </summary>
        [JsonProperty("supportedOperations", NullValueHandling = NullValueHandling.Ignore)]
        public List<CliSupportedOperation> SupportedOperations { get; set; }
    }

    class CliSupportedOperation
    {
        [JsonProperty("kind")] public string Kind { get; set; }
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("displayName")] public string DisplayName { get; set; }
        [JsonProperty("requiresOutputFormat")] public bool RequiresOutputFormat { get; set; }
        [JsonProperty("notes", NullValueHandling = NullValueHandling.Ignore)] public string Notes { get; set; }
    }

    class CliDependencyAvailability
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("type")] public string Type { get; set; }
        [JsonProperty("ready")] public bool Ready { get; set; }
        [JsonProperty("availability")] public string Availability { get; set; }
        [JsonProperty("action", NullValueHandling = NullValueHandling.Ignore)] public string Action { get; set; }
        [JsonProperty("path", NullValueHandling = NullValueHandling.Ignore)] public string Path { get; set; }
    }

    /// <summary>
    /// Has no JSON attributes, and its setters are init-only, so its values are fixed once the
    /// object initializer finishes.
    /// </summary>
    internal sealed class CliResolvedOutput
    {
        public string RequestedOutput { get; init; }
        public string FinalOutput { get; init; }
        public string OutputDisposition { get; init; }
        public bool UsesExplicitOutput { get; init; }
    }

    class LicenseStatusResult
    {
        [JsonProperty("isValid")] public bool IsValid { get; set; }
        [JsonProperty("tier")] public string Tier { get; set; }
        [JsonProperty("isLifetime")] public bool IsLifetime { get; set; }
        /// <summary>
        /// Both dates are nullable so that a missing date can be left out of the JSON instead of
        /// being written as DateTime.MinValue.
        /// </summary>
        [JsonProperty("activationDate", NullValueHandling = NullValueHandling.Ignore)] public DateTime? ActivationDate { get; set; }
        [JsonProperty("expirationDate", NullValueHandling = NullValueHandling.Ignore)] public DateTime? ExpirationDate { get; set; }
        [JsonProperty("machineIdPreview", NullValueHandling = NullValueHandling.Ignore)] public string MachineIdPreview { get; set; }
        [JsonProperty("lastValidatedUtc", NullValueHandling = NullValueHandling.Ignore)] public DateTime? LastValidatedUtc { get; set; }
        [JsonProperty("error", NullValueHandling = NullValueHandling.Ignore)] public string Error { get; set; }
    }

    class CliJob
    {
        /// <summary>
        /// Newtonsoft.Json runs this initializer before it sets any properties, so a job file that
        /// omits "version" or "errorStrategy" keeps "1.0" and "stop".
        /// </summary>
        [JsonProperty("version")] public string Version { get; set; } = "1.0";
        [JsonProperty("errorStrategy")] public string ErrorStrategy { get; set; } = "stop";
        /// <summary>
        /// Tasks has no default, so a job file without a "tasks" key leaves this null rather than
        /// empty.
        /// </summary>
        [JsonProperty("tasks")] public CliJobTask[] Tasks { get; set; }
    }

    class CliJobTask
    {
        [JsonProperty("input")] public string Input { get; set; }
        [JsonProperty("outputDir")] public string OutputDir { get; set; }
        [JsonProperty("outputFormat")] public string OutputFormat { get; set; }
        [JsonProperty("outputPath")] public string OutputPath { get; set; }
        [JsonProperty("tool")] public string Tool { get; set; }
        /// <summary>
        /// Because the values are typed object, Newtonsoft.Json stores JSON numbers as long or
        /// double and nested objects or arrays as JToken instances.
        /// </summary>
        [JsonProperty("params")] public Dictionary<string, object> Params { get; set; }
    }

    internal sealed class CliOptionTopic
    {
        public CliOptionTopic(
            string key,
            string displayName,
            string summary,
            Type optionsType,
            IEnumerable<string> essentialOptionNames,
            IEnumerable<string> examples,
            IDictionary<string, string> aliasOverrides = null,
            IEnumerable<string> hiddenPropertyNames = null,
            IDictionary<string, CliOptionDescriptor> manualDescriptors = null)
        {
            Key = key;
            DisplayName = displayName;
            Summary = summary;
            OptionsType = optionsType;
            // Null sequences become empty arrays, and ToArray takes a snapshot, so later changes
            // to the caller's collection do not show through.
            EssentialOptionNames = (essentialOptionNames ?? Array.Empty<string>()).ToArray();
            Examples = (examples ?? Array.Empty<string>()).ToArray();
            // The copy uses an OrdinalIgnoreCase comparer, so an override dictionary with keys
            // that differ only by case, such as "Out" and "out", makes this constructor throw
            // ArgumentException.
            Aliases = new Dictionary<string, string>(aliasOverrides ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
            // Unlike the alias copy, the set silently collapses case-only duplicates into one
            // entry.
            HiddenPropertyNames = new HashSet<string>(hiddenPropertyNames ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            ManualDescriptors = new Dictionary<string, CliOptionDescriptor>(manualDescriptors ?? new Dictionary<string, CliOptionDescriptor>(), StringComparer.OrdinalIgnoreCase);
        }

        public string Key { get; }
        public string DisplayName { get; }
        public string Summary { get; }
        public Type OptionsType { get; }
        public IReadOnlyList<string> EssentialOptionNames { get; }
        public IReadOnlyList<string> Examples { get; }
        public IReadOnlyDictionary<string, string> Aliases { get; }
        /// <summary>
        /// This property exposes the HashSet itself, so callers can add or remove hidden names
        /// after construction, unlike the read-only views around it.
        /// </summary>
        public HashSet<string> HiddenPropertyNames { get; }
        public IReadOnlyDictionary<string, CliOptionDescriptor> ManualDescriptors { get; }
    }
}
