/*
 * Turns JSON, XML, SQLite and Access sources into rows of key/value pairs. It writes a
 * StructuredDataSet back out as CSV, TSV, JSON, XML, YAML or vCard, picked by output extension.
 * The database loaders fill the dataset one table at a time through EnsureTable and skip tables
 * that fail to read. The writers share ConvertStructuredValue and SanitizeForXml to turn each cell
 * into XML-safe text. Plain-text extraction falls back from a direct file read to the document
 * converter to raw stream recovery, and PDF pages can be rebuilt with detected tables placed among
 * the surrounding lines. Document template output goes through an intermediate .docx where needed
 * before producing .dotx or .ott.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using CsvHelper;
using CsvHelper.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig.Content;

namespace Selmelia.Modules
{
    public static partial class DocumentProcessor
    {
        // JSON helpers

        private static List<Dictionary<string, object>> ParseJsonRecords(string json)
        {
            // The result depends on the root token. An array gives one row per element, an object
            // gives either per-table rows or a single row, and any other token gives one row
            // holding its text under "Value".
            var result = new List<Dictionary<string, object>>();
            // JToken.Parse throws on malformed JSON, and nothing in this method catches it, so the
            // exception reaches the caller.
            var token = JToken.Parse(json);

            if (token is JArray arr)
            {
                foreach (var item in arr)
                {
                    result.Add(FlattenJsonToken(item));
                }
            }
            else if (token is JObject obj)
            {
                // If all properties are arrays (e.g. a database dump), merge them with a table marker
                bool isSchemaDump = obj.Properties().All(p => p.Value is JArray);
                // All is true for an object with no properties, so {} takes this branch and adds
                // no rows. Example: {"users":[{..},{..}],"orders":[{..}]} yields three rows, two
                // tagged __table=users and one tagged __table=orders.
                if (isSchemaDump)
                {
                    foreach (var prop in obj.Properties())
                    {
                        if (prop.Value is JArray tableRows)
                        {
                            foreach (var row in tableRows)
                            {
                                var flattened = FlattenJsonToken(row);
                                // The marker is written after flattening, so it replaces any
                                // "__table" key the row itself carried, matched ignoring case.
                                flattened["__table"] = prop.Name;
                                result.Add(flattened);
                            }
                        }
                    }
                }
                else
                {
                    // An object with at least one non-array property is treated as a single record
                    // and flattened as a whole.
                    result.Add(FlattenJsonToken(obj));
                }
            }
            else
            {
                // Scalars such as a bare number or string become a single row. This dictionary
                // uses the default case-sensitive comparer, unlike the flattened rows.
                result.Add(new Dictionary<string, object>
                {
                    ["Value"] = token.ToString()
                });
            }

            return result;
        }

        private static Dictionary<string, object> FlattenJsonToken(JToken token)
        {
            // Rows from this helper look up keys ignoring case. The three-argument overload fills
            // the dictionary starting from an empty key prefix.
            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            FlattenJsonToken(token, string.Empty, result);
            return result;
        }

        private static List<Dictionary<string, object>> ParseXmlRecords(XDocument doc)
        {
            var results = new List<Dictionary<string, object>>();
            // A document without a root element yields an empty list.
            if (doc.Root == null)
            {
                return results;
            }

            // The record element is taken to be the most frequent child name under the root.
            // GroupBy keeps first-appearance order and OrderByDescending is stable, so on a tie
            // the name seen first wins. For example, root children <item>, <meta>, <item> select
            // the two <item> elements and ignore <meta>.
            var nodes = doc.Root.Elements().GroupBy(e => e.Name.LocalName).OrderByDescending(g => g.Count()).FirstOrDefault();
            // With no child elements FirstOrDefault gives null, and the root itself becomes the
            // single record.
            var targetElements = (IEnumerable<XElement>)nodes ?? new[] { doc.Root };

            foreach (var element in targetElements)
            {
                var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

                foreach (var attr in element.Attributes())
                {
                    // Attributes are prefixed with @ so an attribute and a child element of the
                    // same name stay separate keys.
                    row["@" + attr.Name.LocalName] = attr.Value;
                }

                foreach (var child in element.Elements())
                {
                    string key = child.Name.LocalName;
                    // A repeated child name gets a suffix equal to how many keys already start
                    // with that name. Three <phone> children become phone, phone_1 and phone_2.
                    if (row.ContainsKey(key))
                    {
                        key = $"{key}_{row.Count(kv => kv.Key.StartsWith(child.Name.LocalName, StringComparison.OrdinalIgnoreCase)) }";
                    }

                    // XElement.Value is the concatenated text of the child and all its
                    // descendants, so anything nested below one level arrives as plain text.
                    row[key] = child.Value;
                }

                // Only an element with no attributes and no children keeps its own text, trimmed.
                // An element with neither text nor children still adds an empty row.
                if (!row.Keys.Any() && !string.IsNullOrWhiteSpace(element.Value))
                {
                    row["Value"] = element.Value.Trim();
                }
                results.Add(row);
            }

            return results;
        }

        private static StructuredDataSet LoadSqliteSnapshot(string path)
        {
            var dataset = new StructuredDataSet();
            // A missing or blank path returns an empty dataset rather than throwing.
            // WriteStructuredDataOutput fills such a dataset with a placeholder table.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return dataset;
            }

            try
            {
                // Read Only=True opens the file without write access, so taking a snapshot does
                // not modify the source database.
                using (var connection = new SQLiteConnection($"Data Source={path};Version=3;Read Only=True;"))
                {
                    connection.Open();
                    // The filter keeps ordinary tables and leaves out views and names matched by
                    // LIKE 'sqlite_%', the pattern covering SQLite's internal tables.
                    using (var tablesCommand = new SQLiteCommand("SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'", connection))
                    using (var tableReader = tablesCommand.ExecuteReader())
                    {
                        // All names are collected first. The data queries then run on the same
                        // connection while this reader is still open.
                        var tableNames = new List<string>();
                        while (tableReader.Read())
                        {
                            tableNames.Add(tableReader.GetString(0));
                        }

                        foreach (var tableName in tableNames)
                        {
                            try
                            {
                                // The table is registered before its query runs. A table that
                                // fails to read therefore still appears, holding whatever rows
                                // were added before the error.
                                var table = dataset.EnsureTable(tableName);
                                // Doubling embedded double quotes keeps the name a valid quoted
                                // identifier; e.g. my"tab is queried as "my""tab".
                                var safeTableName = tableName.Replace("\"", "\"\"");
                                using (var dataCommand = new SQLiteCommand($"SELECT * FROM \"{safeTableName}\"", connection))
                                using (var dataReader = dataCommand.ExecuteReader())
                                {
                                    while (dataReader.Read())
                                    {
                                        var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                                        for (int i = 0; i < dataReader.FieldCount; i++)
                                        {
                                            // DBNull becomes a real null so the writers emit an
                                            // empty field. Other values keep the provider's own
                                            // type, such as long, double, string or byte[].
                                            row[dataReader.GetName(i)] = dataReader.IsDBNull(i) ? null : dataReader.GetValue(i);
                                        }

                                        table.Rows.Add(row);
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                // Skip problematic tables but continue snapshot of others.
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Return empty dataset if we can't read the database
            }

            // A failure opening the file or listing tables lands in the outer catch, which returns
            // whatever had been read, possibly nothing.
            return dataset;
        }

        private static StructuredDataSet LoadAccessSnapshot(string path, string extension)
        {
            var dataset = new StructuredDataSet();
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return dataset;
            }

            // Two OLE DB providers are tried in order. For .accdb the newer one comes first; any
            // other extension falls back to an older engine as the last resort.
            var providers = extension.Equals(".accdb", StringComparison.OrdinalIgnoreCase)
                ? new[] { "Microsoft.ACE.OLEDB.16.0", "Microsoft.ACE.OLEDB.12.0" }
                : new[] { "Microsoft.ACE.OLEDB.12.0", "Microsoft.Jet.OLEDB.4.0" };

            OleDbConnection connection = null;
            // The first provider whose connection opens is kept and the loop breaks. A failed
            // attempt disposes its connection and moves on to the next provider.
            foreach (var provider in providers)
            {
                try
                {
                    var connectionString = $"Provider={provider};Data Source={path};Persist Security Info=False;";
                    connection = new OleDbConnection(connectionString);
                    connection.Open();
                }
                catch (Exception)
                {
                    connection?.Dispose();
                    connection = null;
                    continue;
                }
                break;
            }

            // Unlike the table reads below, having no usable provider is not swallowed: this
            // exception reaches the caller.
            if (connection == null)
            {
                throw new InvalidOperationException("Unable to find a suitable Access Database Engine provider. Please install the Microsoft Access Database Engine redistributable.");
            }

            try
            {
                using (connection)
                {
                    // The OLE DB Tables schema lists every table-like object. Only rows typed
                    // TABLE are read, so views and system tables are left out.
                    var schemaTable = connection.GetSchema("Tables");
                    foreach (DataRow row in schemaTable.Rows)
                    {
                        var tableType = row["TABLE_TYPE"]?.ToString();
                        if (string.Equals(tableType, "TABLE", StringComparison.OrdinalIgnoreCase))
                        {
                            var tableName = row["TABLE_NAME"]?.ToString();
                            if (string.IsNullOrWhiteSpace(tableName))
                            {
                                continue;
                            }
                            
                            try
                            {
                                var structuredTable = dataset.EnsureTable(tableName);
                                // Closing brackets are doubled so the name can sit inside [ ];
                                // e.g. a]b is queried as [a]]b].
                                var safeTab = tableName.Replace("]", "]]");
                                using (var command = new OleDbCommand($"SELECT * FROM [{safeTab}]", connection))
                                using (var reader = command.ExecuteReader())
                                {
                                    while (reader != null && reader.Read())
                                    {
                                        var record = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                                        for (int i = 0; i < reader.FieldCount; i++)
                                        {
                                            // Same row shape as the SQLite loader: column name to
                                            // value, with DBNull mapped to null.
                                            record[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                                        }

                                        structuredTable.Rows.Add(record);
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                // Skip problematic tables but continue snapshot of others.
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Return what was read so far if the schema can't be read
            }

            return dataset;
        }

        private static void WriteStructuredDataOutput(StructuredDataSet dataSet, string outputPath, string outputExt)
        {
            // An empty dataset gets a table named Data with one row whose Value is empty. Every
            // format then still writes a header or root element, and First() below has a table to
            // take.
            if (!dataSet.Tables.Any())
            {
                var fallbackTable = dataSet.EnsureTable("Data");
                fallbackTable.Rows.Add(new Dictionary<string, object> { ["Value"] = string.Empty });
            }

            // Only the first table, in the dataset's order, reaches CSV and TSV. JSON, XML, YAML
            // and vCard receive the whole dataset.
            var primaryTable = dataSet.Tables.First();

            // Extensions compare exactly, so they must arrive lower-case with the leading dot. Any
            // other extension writes nothing and returns without error.
            if (outputExt == ".csv")
            {
                WriteStructuredTableAsSeparatedValues(primaryTable, outputPath, ',');
            }
            else if (outputExt == ".tsv")
            {
                WriteStructuredTableAsSeparatedValues(primaryTable, outputPath, '\t');
            }
            else if (outputExt == ".json")
            {
                WriteStructuredDataAsJson(dataSet, outputPath);
            }
            else if (outputExt == ".xml")
            {
                WriteStructuredDataAsXml(dataSet, outputPath);
            }
            else if (outputExt == ".yaml" || outputExt == ".yml")
            {
                WriteStructuredDataAsYaml(dataSet, outputPath);
            }
            else if (outputExt == ".vcf" || outputExt == ".vcard")
            {
                var vcf = ConvertStructuredDataToVCard(dataSet);
                // The vCard text is built from the whole dataset and written in a single call as
                // UTF-8.
                File.WriteAllText(outputPath, vcf, Encoding.UTF8);
            }
        }

        private static void WriteStructuredTableAsSeparatedValues(StructuredTable table, string outputPath, char delimiter)
        {
            // Columns are the union of keys across all rows, in first-seen order, compared
            // ignoring case. For example, rows {a:1,b:2} and {B:3,c:4} give columns a, b, c, with
            // the header spelled as first seen.
            var columns = table.Rows
                .SelectMany(row => row.Keys)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            
            // With no rows at all, the file still gets a single Value header.
            if (columns.Count == 0)
            {
                columns.Add("Value");
            }

            // Every field, header included, is quoted. Invariant culture applies to the writer's
            // own formatting, not to the strings ConvertStructuredValue has already produced.
            var config = new CsvHelper.Configuration.CsvConfiguration(CultureInfo.InvariantCulture)
            {
                Delimiter = delimiter.ToString(),
                ShouldQuote = args => true
            };

            // The stream is opened with append false, so an existing file at outputPath is
            // overwritten.
            using (var writer = new StreamWriter(outputPath, false, Encoding.UTF8))
            using (var csv = new CsvHelper.CsvWriter(writer, config, leaveOpen: false))
            {
                foreach (var column in columns)
                {
                    csv.WriteField(column);
                }

                csv.NextRecord();

                foreach (var row in table.Rows)
                {
                    foreach (var column in columns)
                    {
                        // A row lacking the column leaves value null, which is written as an empty
                        // field. In the example above, the second row writes an empty a, then 3
                        // and 4, because the lookup uses the row's own comparer.
                        row.TryGetValue(column, out var value);
                        csv.WriteField(ConvertStructuredValue(value));
                    }

                    csv.NextRecord();
                }
            }
        }

        private static void WriteStructuredDataAsJson(StructuredDataSet dataSet, string outputPath)
        {
            // Cells are serialized by Newtonsoft from their own types here rather than through
            // ConvertStructuredValue.
            var json = BuildJsonFromStructuredData(dataSet);
            File.WriteAllText(outputPath, json.ToString(Formatting.Indented), Encoding.UTF8);
        }

        private static void WriteStructuredDataAsYaml(StructuredDataSet dataSet, string outputPath)
        {
            // The same JSON object as the JSON writer is built first, so the two formats share one
            // shape.
            var json = BuildJsonFromStructuredData(dataSet);
            var serializer = new YamlDotNet.Serialization.SerializerBuilder()
                .WithNamingConvention(YamlDotNet.Serialization.NamingConventions.CamelCaseNamingConvention.Instance)
                .ConfigureDefaultValuesHandling(YamlDotNet.Serialization.DefaultValuesHandling.OmitNull)
                .Build();

            // Read back as tables of rows of plain values: YamlDotNet walks a JObject's values as
            // empty lists.
            var yamlInput = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, List<Dictionary<string, object>>>>(json.ToString());

            using (var writer = new StreamWriter(outputPath, false, Encoding.UTF8))
            {
                // Serializing the plain dictionaries gives a top-level mapping of table names,
                // each holding a sequence of row mappings.
                serializer.Serialize(writer, yamlInput);
            }
        }

        private static void WriteStructuredDataAsXml(StructuredDataSet dataSet, string outputPath)
        {
            var root = new XElement("dataset");
            
            foreach (var table in dataSet.Tables)
            {
                // Each table becomes <table name="..."> holding one <row> per row. Element order
                // follows the dataset and each row's own key order.
                var tablesNode = new XElement("table", new XAttribute("name", table.Name));
                foreach (var row in table.Rows)
                {
                    var rowNode = new XElement("row");
                    foreach (var pair in row)
                    {
                        // Keys are encoded into legal XML names, which XmlConvert.DecodeName
                        // reverses; e.g. "First Name" becomes First_x0020_Name and "@id" becomes
                        // _x0040_id.
                        var key = System.Xml.XmlConvert.EncodeName(pair.Key);
                        rowNode.Add(new XElement(key, ConvertStructuredValue(pair.Value)));
                    }

                    tablesNode.Add(rowNode);
                }

                root.Add(tablesNode);
            }

            var doc = new XDocument(
                new XDeclaration("1.0", "utf-8", "yes"),
                root
            );
            // The declaration states UTF-8 encoding and marks the document standalone.
            doc.Save(outputPath);
        }

        private static JObject BuildJsonFromStructuredData(StructuredDataSet dataSet)
        {
            // A lone table is keyed by its name, or "data" when the name is null. With several
            // tables, each gets its own property.
            if (dataSet.Tables.Count == 1)
            {
                return new JObject
                {
                    [dataSet.Tables[0].Name ?? "data"] = JArray.FromObject(dataSet.Tables[0].Rows)
                };
            }

            var jObject = new JObject();
            foreach (var table in dataSet.Tables)
            {
                // JArray.FromObject serializes each row with Newtonsoft defaults, so byte[] cells
                // become base64 strings and DateTime cells become ISO 8601 strings.
                jObject[table.Name] = JArray.FromObject(table.Rows);
            }

            return jObject;
        }

        private static string ConvertStructuredValue(object? value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            // The round-trip format keeps full precision and, for UTC or local values, the offset.
            if (value is DateTime dateTime)
            {
                return SanitizeForXml(dateTime.ToString("o")); // Round-trip format
            }

            // A non-string enumerable, such as a byte[] BLOB or a list, is written as JSON. A
            // byte[] becomes a quoted base64 string.
            if (value is System.Collections.IEnumerable enumerable && value is not string)
            {
                return SanitizeForXml(Newtonsoft.Json.JsonConvert.SerializeObject(value));
            }

            // Everything else uses ToString(), which formats numbers with the current culture. The
            // result is stripped of characters XML cannot hold, for CSV and TSV output as well as
            // XML.
            return SanitizeForXml(value.ToString());
        }

        private static string SanitizeForXml(string input)
        {
            // Null and empty input are returned as given, so a null ToString() result stays null.
            if (string.IsNullOrEmpty(input)) return input;

            var sb = new System.Text.StringBuilder(input.Length);
            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];
                // XML valid characters: TAB (0x09), LF (0x0A), CR (0x0D), 
                // and ranges 0x20-0xD7FF, 0xE000-0xFFFD, 0x10000-0x10FFFF
                if (c == 0x09 || c == 0x0A || c == 0x0D || 
                    (c >= 0x20 && c <= 0xD7FF) || 
                    (c >= 0xE000 && c <= 0xFFFD) ||
                    char.IsSurrogatePair(input, i) || (i > 0 && char.IsSurrogatePair(input, i - 1)))
                {
                    sb.Append(c);
                }
                // else skip the character entirely (don't escape it)
            }
            return sb.ToString();
        }

        /// <summary>
        /// Tries, in order: a direct read for known text formats, a direct read for any file not on
        /// the binary list that holds no NUL character, the document converter, and raw stream
        /// extraction. The result is an empty string if all of them fail.
        /// </summary>
        private static string TryExtractPlainText(string inputPath, string inputExt, string tempFolder, string quality, ConversionOptions.LayoutPreservation layoutOption, string fonts, bool preserveHyperlinks, bool optimizeImages)
        {
            try
            {
                // For known plain-text formats, read directly
                if (PlainTextExtensions.Contains(inputExt))
                {
                    // A read failure here drops to the catch below and on to the converter.
                    return File.ReadAllText(inputPath);
                }

                // For all other formats (including unknown/binary), try plain text read first
                // This catches XML-based formats like .urdf, .sdf, etc.
                var quickCheck = new[] { ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".odt", ".ods", ".odp", ".rtf", ".zip", ".7z", ".rar", ".exe", ".dll", ".bin", ".dat" };
                // ToLower makes this list match regardless of case. PlainTextExtensions is checked
                // with whatever comparer it was built with.
                if (!quickCheck.Contains(inputExt.ToLower()))
                {
                    var quickRead = File.ReadAllText(inputPath);
                    // Blank content, or binary content (a NUL character, as in images and zip
                    // packages), falls through to the converter instead of being returned.
                    if (!string.IsNullOrWhiteSpace(quickRead) && !quickRead.Contains('\0'))
                    {
                        return quickRead;
                    }
                }
            }
            catch
            {
                // Continue to structured extraction
            }

            // A GUID in N format gives each call its own temp file, so separate extractions in one
            // folder do not share a path. A null folder falls back to the system temp path.
            var tempTextPath = Path.Combine(tempFolder ?? Path.GetTempPath(), $"Selmelia_structured_{Guid.NewGuid():N}.txt");
            try
            {
                // The async converter is run to completion synchronously, blocking this thread
                // until it finishes.
                var (success, _) = ConvertDocumentAsync(
                    inputPath, 
                    tempTextPath, 
                    quality, 
                    layoutOption.ToString(), 
                    fonts, 
                    preserveHyperlinks, 
                    optimizeImages).ConfigureAwait(false).GetAwaiter().GetResult();
                if (success && File.Exists(tempTextPath))
                {
                    var text = File.ReadAllText(tempTextPath);
                    // The finally block below also deletes the file, covering the paths where
                    // conversion reported failure or threw after creating it.
                    File.Delete(tempTextPath);
                    return text;
                }
            }
            catch (Exception)
            {
                // Continue to raw streams extraction
            }
            finally
            {
                try
                {
                    if (File.Exists(tempTextPath))
                    {
                        File.Delete(tempTextPath);
                    }
                }
                catch { }
            }

            // Blank text from raw recovery is treated the same as failure.
            var rawText = TryExtractCorruptedDocumentText(inputPath, inputExt);
            if (!string.IsNullOrWhiteSpace(rawText))
            {
                return rawText;
            }

            return string.Empty;
        }

        // extract text from a pdf page with table detection
        private static string ExtractPdfTextWithTables(Page page, ConversionOptions.TableExtractionMode tableMode, bool detectTables)
        {
            var sb = new StringBuilder();
            
            if (!detectTables)
            {
                // No table detection - just return raw text
                return page.Text;
            }

            // Detect tables on this page
            var tables = TableDetector.DetectTables(page);
            if (tables.Count == 0)
            {
                // No tables found - return raw text
                return page.Text;
            }

            // Get all words sorted by Y descending (top to bottom), then X ascending (left to right)
            var allWords = page.GetWords().OrderByDescending(w => w.BoundingBox.Bottom).ThenBy(w => w.BoundingBox.Left).ToList();
            // Words already written, or claimed by a table, go here so that each word is output at
            // most once, even with several tables on the page.
            var processedWords = new HashSet<Word>();

            // Page coordinates grow upward, so tables are handled top to bottom by descending Y. Y
            // is a table's lower edge and Y + Height its upper edge. For Y=100 and Height=200, a
            // word with Bottom 350 counts as above the table and one with Bottom 250 as inside it.
            foreach (var table in tables.OrderByDescending(t => t.Y))
            {
                var tableTop = table.Y + table.Height;
                var tableBottom = table.Y;

                // Get words before this table (above it on the page)
                var wordsBefore = allWords.Where(w => 
                    w.BoundingBox.Bottom > tableTop && 
                    !processedWords.Contains(w)).ToList();
                
                // Words above this table that an earlier table did not claim are written just
                // before it.
                AppendWordsWithLineBreaks(sb, wordsBefore);
                foreach (var w in wordsBefore) processedWords.Add(w);

                // Add spacing before table
                if (wordsBefore.Any())
                {
                    sb.AppendLine();
                    sb.AppendLine();
                }

                // Add the formatted table
                var tableText = TableDetector.FormatTableAsText(table, tableMode);
                // TrimEnd removes trailing whitespace from the formatter's text, so exactly one
                // empty line follows the table.
                sb.AppendLine(tableText.TrimEnd());
                sb.AppendLine();

                // Mark words in this table as processed
                var wordsInTable = allWords.Where(w => 
                    w.BoundingBox.Bottom >= tableBottom && 
                    w.BoundingBox.Bottom <= tableTop &&
                    !processedWords.Contains(w)).ToList();
                    
                // The match uses only the vertical span. Any word whose baseline lies between the
                // table's edges, whatever its horizontal position, is left out of the free text.
                foreach (var w in wordsInTable) processedWords.Add(w);
            }

            // Add remaining text below tables
            var remainingWords = allWords.Where(w => !processedWords.Contains(w)).ToList();
            // Words below the last table, and any caught by neither filter, are written at the end
            // in reading order.
            AppendWordsWithLineBreaks(sb, remainingWords);

            return sb.ToString();
        }

        private static void AppendWordsWithLineBreaks(StringBuilder sb, List<Word> words)
        {
            double? lastBottom = null;
            foreach (var word in words)
            {
                var currentBottom = word.BoundingBox.Bottom;
                // Lines are split by baseline distance. Bottoms 700 and 694 differ by 6 points and
                // start a new line, while 700 and 697 stay on one line separated by a space.
                if (lastBottom.HasValue && Math.Abs(currentBottom - lastBottom.Value) > 5) // Gap > 5pts
                {
                    sb.AppendLine();
                }
                else if (sb.Length > 0 && !char.IsWhiteSpace(sb[sb.Length - 1]))
                {
                    // A space is added only when the builder does not already end in whitespace,
                    // so none follows a line break or the blank lines around a table.
                    sb.Append(' ');
                }
                
                sb.Append(word.Text);
                lastBottom = currentBottom;
            }
        }

        /// <summary>
        /// Handle conversions to template formats (.dotx/.ott, .xltx/.ots, .potx/.otp)
        /// </summary>
        private static bool HandleTemplateOutput(
            string inputPath, 
            string inputExt, 
            string outputPath, 
            string outputExt, 
            string tempFolder, 
            string quality, 
            ConversionOptions.LayoutPreservation layoutOption, 
            string fonts, 
            bool preserveHyperlinks, 
            bool optimizeImages,
            ConversionOptions? conversionOptions = null)
        {
            // Extensions are compared exactly. Only these six values are recognized; any other
            // falls through to false.
            var isDocumentTemplate = outputExt == ".dotx" || outputExt == ".ott";
            var isSpreadsheetTemplate = outputExt == ".xltx" || outputExt == ".ots";
            var isPresentationTemplate = outputExt == ".potx" || outputExt == ".otp";

            if (isDocumentTemplate)
            {
                return HandleDocumentTemplateOutput(inputPath, inputExt, outputPath, outputExt, tempFolder, quality, layoutOption, fonts, preserveHyperlinks, optimizeImages, conversionOptions);
            }
            
            if (isSpreadsheetTemplate)
            {
                return HandleSpreadsheetTemplateOutput(inputPath, inputExt, outputPath, outputExt, tempFolder, quality, layoutOption, fonts, preserveHyperlinks, optimizeImages, conversionOptions);
            }
            
            if (isPresentationTemplate)
            {
                return HandlePresentationTemplateOutput(inputPath, inputExt, outputPath, outputExt, tempFolder, quality, layoutOption, fonts, preserveHyperlinks, optimizeImages, conversionOptions);
            }
            
            return false;
        }

        private static bool HandleDocumentTemplateOutput(
            string inputPath, 
            string inputExt, 
            string outputPath, 
            string outputExt, 
            string tempFolder, 
            string quality, 
            ConversionOptions.LayoutPreservation layoutOption, 
            string fonts, 
            bool preserveHyperlinks, 
            bool optimizeImages,
            ConversionOptions? conversionOptions = null)
        {
            // Inputs other than .docx and .odt are first turned into temp.docx inside tempFolder,
            // which the docx-to-template helpers then convert. A failed first step, an unlisted
            // input or an unmatched output all fall through to false.
            switch (inputExt)
            {
                case ".docx":
                    if (outputExt == ".dotx")
                    {
                        // Convert DOCX to DOTX via LibreOffice
                        return ConvertDocxToDotxViaLibreOffice(inputPath, outputPath, conversionOptions);
                    }
                    else if (outputExt == ".ott")
                    {
                        // Convert DOCX to OTT via LibreOffice
                        return ConvertDocxToOttViaLibreOffice(inputPath, outputPath, conversionOptions);
                    }
                    break;
                    
                case ".odt":
                    if (outputExt == ".ott")
                    {
                        // Convert ODT to OTT via LibreOffice
                        return ConvertOdtToOttViaLibreOffice(inputPath, outputPath, conversionOptions);
                    }
                    else if (outputExt == ".dotx")
                    {
                        // Convert ODT to DOCX first, then to DOTX
                        var tempDocx = tempFolder + "\\temp.docx";
                        // ODT reaches .dotx in two steps through .docx, while .ott is produced
                        // straight from the ODT above.
                        if (ConvertOdtToDocxViaLibreOffice(inputPath, tempDocx, conversionOptions))
                        {
                            return ConvertDocxToDotxViaLibreOffice(tempDocx, outputPath, conversionOptions);
                        }
                    }
                    break;
                    
                case ".doc":
                    // This first step is the only one in the switch that is called without
                    // conversionOptions.
                    if (ConvertDocToDocxViaLibreOffice(inputPath, tempFolder + "\\temp.docx"))
                    {
                        if (outputExt == ".dotx")
                        {
                            return ConvertDocxToDotxViaLibreOffice(tempFolder + "\\temp.docx", outputPath, conversionOptions);
                        }
                        else if (outputExt == ".ott")
                        {
                            return ConvertDocxToOttViaLibreOffice(tempFolder + "\\temp.docx", outputPath, conversionOptions);
                        }
                    }
                    break;
                    
                case ".rtf":
                    if (ConvertRtfToDocxViaLibreOffice(inputPath, tempFolder + "\\temp.docx", conversionOptions))
                    {
                        if (outputExt == ".dotx")
                        {
                            return ConvertDocxToDotxViaLibreOffice(tempFolder + "\\temp.docx", outputPath, conversionOptions);
                        }
                        else if (outputExt == ".ott")
                        {
                            return ConvertDocxToOttViaLibreOffice(tempFolder + "\\temp.docx", outputPath, conversionOptions);
                        }
                    }
                    break;
                    
                case ".html":
                case ".htm":
                    if (ConvertHtmlToDocx(inputPath, tempFolder + "\\temp.docx", conversionOptions))
                    {
                        if (outputExt == ".dotx")
                        {
                            return ConvertDocxToDotxViaLibreOffice(tempFolder + "\\temp.docx", outputPath, conversionOptions);
                        }
                        else if (outputExt == ".ott")
                        {
                            return ConvertDocxToOttViaLibreOffice(tempFolder + "\\temp.docx", outputPath, conversionOptions);
                        }
                    }
                    break;
                    
                case ".txt":
                    if (ConvertTxtToDocxViaLibreOffice(inputPath, tempFolder + "\\temp.docx", conversionOptions))
                    {
                        if (outputExt == ".dotx")
                        {
                            return ConvertDocxToDotxViaLibreOffice(tempFolder + "\\temp.docx", outputPath, conversionOptions);
                        }
                        else if (outputExt == ".ott")
                        {
                            return ConvertDocxToOttViaLibreOffice(tempFolder + "\\temp.docx", outputPath, conversionOptions);
                        }
                    }
                    break;
                    
                case ".pdf":
                    // PDF input goes through ConvertPdfToDocx, which also receives the quality,
                    // layout, font, hyperlink and image settings passed into this method.
                    if (ConvertPdfToDocx(inputPath, tempFolder + "\\temp.docx", tempFolder, quality, layoutOption, fonts, preserveHyperlinks, optimizeImages, false))
                    {
                        if (outputExt == ".dotx")
                        {
                            return ConvertDocxToDotxViaLibreOffice(tempFolder + "\\temp.docx", outputPath, conversionOptions);
                        }
                        else if (outputExt == ".ott")
                        {
                            return ConvertDocxToOttViaLibreOffice(tempFolder + "\\temp.docx", outputPath, conversionOptions);
                        }
                    }
                    break;
            }
            
            return false;
        }
    }
}
