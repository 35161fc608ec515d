/*
 * Picks conversion routes for spreadsheet templates, presentation templates and XHTML output, and
 * reads and writes vCard contact files. Each router switches on the input extension and calls a
 * direct converter, or chains two. In a chain the first step writes a fixed-name intermediate file
 * in tempFolder, and the second step runs only if the first returns true. vCard input flows from
 * ParseVCardFile through unfolding, block splitting and per-line parsing into VCardContact
 * objects, which ConvertVCardsToStructuredData flattens into one "Contacts" table.
 * ConvertStructuredDataToVCard goes back the other way, reading each field under several alias
 * column names and writing one VERSION:3.0 card per row.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Globalization;

namespace Selmelia.Modules
{
    public static partial class DocumentProcessor
    {
        /// <summary>
        /// Produces an .xltx or .ots spreadsheet template from the input and returns true only when
        /// the chosen conversion reports success. The input extension picks the route: .xlsx and
        /// .xlsm convert directly, while .ods, .xls and .csv first produce temp.xlsx in tempFolder
        /// and then convert that file. Any extension or output combination without a matching
        /// branch breaks out of the switch and returns false.
        /// </summary>
        private static bool HandleSpreadsheetTemplateOutput(string inputPath, string inputExt, string outputPath,
            string outputExt, string tempFolder, string quality,
            ConversionOptions.LayoutPreservation layoutOption, string fonts,
            bool preserveHyperlinks, bool optimizeImages, ConversionOptions conversionOptions = null)
        {
            switch (inputExt)
            {
                case ".xlsx":
                case ".xlsm":
                    // Only .xltx and .ots outputs are handled for workbook input; any other output
                    // extension breaks out and the method returns false.
                    if (outputExt == ".xltx") return ConvertXlsxToXltxViaLibreOffice(inputPath, outputPath, conversionOptions);
                    if (outputExt == ".ots") return ConvertXlsxToOtsViaLibreOffice(inputPath, outputPath, conversionOptions);
                    break;

                case ".ods":
                    if (outputExt == ".ots") return ConvertOdsToOtsViaLibreOffice(inputPath, outputPath, conversionOptions);
                    // ODS -> XLTX: convert to XLSX first then to XLTX
                    if (outputExt == ".xltx")
                    {
                        // The && short-circuits, so if the ODS to XLSX step fails the second
                        // conversion is skipped and false is returned; the second step reads the
                        // same temp.xlsx path the first one wrote.
                        return ConvertOdsToXlsxViaLibreOffice(inputPath, tempFolder + @"\temp.xlsx", conversionOptions) &&
                                ConvertXlsxToXltxViaLibreOffice(tempFolder + @"\temp.xlsx", outputPath, conversionOptions);
                    }
                    break;

                case ".xls":
                    // For .xls input the intermediate temp.xlsx is produced first, and a failed
                    // first step breaks out to the final false.
                    if (ConvertXlsToXlsxViaLibreOffice(inputPath, tempFolder + @"\temp.xlsx", conversionOptions))
                    {
                        if (outputExt == ".xltx") return ConvertXlsxToXltxViaLibreOffice(tempFolder + @"\temp.xlsx", outputPath, conversionOptions);
                        // Any output extension other than .xltx reaches this line, so it is
                        // converted to OTS.
                        return ConvertXlsxToOtsViaLibreOffice(tempFolder + @"\temp.xlsx", outputPath, conversionOptions);
                    }
                    break;

                case ".csv":
                    // CSV input goes through ConvertCsvToXlsx into temp.xlsx, and then follows the
                    // same .xltx-or-OTS choice as the .xls branch.
                    if (ConvertCsvToXlsx(inputPath, tempFolder + @"\temp.xlsx"))
                    {
                        if (outputExt == ".xltx") return ConvertXlsxToXltxViaLibreOffice(tempFolder + @"\temp.xlsx", outputPath, conversionOptions);
                        return ConvertXlsxToOtsViaLibreOffice(tempFolder + @"\temp.xlsx", outputPath, conversionOptions);
                    }
                    break;
            }
            // Reached when the extension matched no case or when a branch broke out after a failed
            // or unmatched step.
            return false;
        }

        /// <summary>
        /// Produces a .potx or .otp presentation template and returns the success flag of the last
        /// conversion it ran. .pptx and .odp inputs with a matching output convert directly, and
        /// ODP to POTX goes through temp.pptx. .ppt and .pdf inputs are always first turned into
        /// temp.pptx in tempFolder. Only the PDF route uses optimizeImages and quality, which it
        /// passes to the image-based PDF to PPTX step.
        /// </summary>
        private static bool HandlePresentationTemplateOutput(string inputPath, string inputExt, string outputPath,
            string outputExt, string tempFolder, string quality,
            ConversionOptions.LayoutPreservation layoutOption, string fonts,
            bool preserveHyperlinks, bool optimizeImages, ConversionOptions conversionOptions = null)
        {
            switch (inputExt)
            {
                case ".pptx":
                    if (outputExt == ".potx") return ConvertPptxToPotxViaLibreOffice(inputPath, outputPath, conversionOptions);
                    if (outputExt == ".otp") return ConvertPptxToOtpViaLibreOffice(inputPath, outputPath, conversionOptions);
                    break;

                case ".odp":
                    if (outputExt == ".otp") return ConvertOdpToOtpViaLibreOffice(inputPath, outputPath, conversionOptions);
                    // ODP -> POTX: convert to PPTX first then to POTX
                    if (outputExt == ".potx")
                    {
                        // The second step runs only if the ODP to PPTX conversion succeeded,
                        // because && stops at the first false.
                        return ConvertOdpToPptxViaLibreOffice(inputPath, tempFolder + @"\temp.pptx", conversionOptions) &&
                                ConvertPptxToPotxViaLibreOffice(tempFolder + @"\temp.pptx", outputPath, conversionOptions);
                    }
                    break;

                case ".ppt":
                    if (ConvertPptToPptxViaLibreOffice(inputPath, tempFolder + @"\temp.pptx"))
                    {
                        if (outputExt == ".potx") return ConvertPptxToPotxViaLibreOffice(tempFolder + @"\temp.pptx", outputPath, conversionOptions);
                        // Every non-.potx output for .ppt input becomes OTP here.
                        return ConvertPptxToOtpViaLibreOffice(tempFolder + @"\temp.pptx", outputPath, conversionOptions);
                    }
                    break;

                case ".pdf":
                    // PDF pages go into temp.pptx first, with tempFolder also handed to the PDF
                    // step as its working folder; a false result breaks out to the final false.
                    if (ConvertPdfToPptxWithImages(inputPath, tempFolder + @"\temp.pptx", tempFolder, optimizeImages, quality))
                    {
                        if (outputExt == ".potx") return ConvertPptxToPotxViaLibreOffice(tempFolder + @"\temp.pptx", outputPath, conversionOptions);
                        // As with .ppt, any output other than .potx ends in the OTP conversion.
                        return ConvertPptxToOtpViaLibreOffice(tempFolder + @"\temp.pptx", outputPath, conversionOptions);
                    }
                    break;
            }
            return false;
        }

        #region VCF 3.0/4.0 Support

        /// <summary>
        /// Parses the raw text of a VCF (vCard) file into a list of VCardContact objects.
        /// Handles line unfolding, property parameter parsing, and standard/custom fields.
        /// </summary>
        private static List<VCardContact> ParseVCardFile(string filePath)
        {
            // The result starts empty, so a file with no recognisable cards, or one that fails
            // before the first card, yields an empty list rather than null.
            var contacts = new List<VCardContact>();
            try
            {
                // The encoding comes from DetectFileEncoding, not from a fixed default, so the
                // text is decoded before any parsing.
                string rawContent = File.ReadAllText(filePath, DetectFileEncoding(filePath));
                // Unfolding has to come before splitting into lines. Otherwise a folded
                // continuation would become its own line, and with no colon it would be dropped by
                // ParseVCardLine.
                string unfoldedContent = UnfoldVCardLines(rawContent);
                var vCardBlocks = SplitVCardBlocks(unfoldedContent);

                foreach (string block in vCardBlocks)
                {
                    var contact = ParseSingleVCard(block);
                    // The ?? chain picks the first non-null of the four names, and only that value
                    // is tested for content. A card is kept when that value has non-whitespace
                    // text, and ParseSingleVCard may already have built FullName from the N parts.
                    if (contact != null && !string.IsNullOrWhiteSpace(contact.FullName ?? contact.FirstName ?? contact.LastName ?? contact.Organization))
                    {
                        contacts.Add(contact);
                    }
                }
            }
            catch (Exception)
            {
                // If parsing fails, return empty list
            }

            // The catch sits around the whole loop, so an exception part-way keeps the contacts
            // added before it and silently drops the rest. The caller only sees the list's count.
            return contacts;
        }

        /// <summary>
        /// Unfolds vCard lines: lines starting with space or tab are continuations of the previous line.
        /// </summary>
        private static string UnfoldVCardLines(string content)
        {
            // RFC 6350: Lines starting with space or tab are folded continuations
            // Remove the line break together with the leading space or tab
            content = Regex.Replace(content, @"\r?\n[ \t]", "");
            // Example: "NOTE:first part\r\n second part" becomes "NOTE:first partsecond part"; the
            // single leading space or tab is removed together with the break.
            return content;
        }

        /// <summary>
        /// Splits a vCard file into individual BEGIN:VCARD...END:VCARD blocks.
        /// </summary>
        private static List<string> SplitVCardBlocks(string content)
        {
            var blocks = new List<string>();
            // The lazy .*? makes each BEGIN:VCARD pair with the nearest following END:VCARD, so
            // consecutive cards stay separate. Singleline lets the match span line breaks, and
            // text outside any pair is ignored.
            var regex = new Regex(@"BEGIN:VCARD.*?END:VCARD", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            foreach (Match match in regex.Matches(content))
            {
                blocks.Add(match.Value);
            }
            return blocks;
        }

        /// <summary>Parses a single vCard block into a VCardContact.</summary>
        private static VCardContact ParseSingleVCard(string vCardBlock)
        {
            var contact = new VCardContact();
            // Lines are split on CRLF or LF, and RemoveEmptyEntries drops the blank lines between
            // properties.
            var lines = vCardBlock.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                // The BEGIN and END markers are matched case-insensitively and carry no data, so
                // they are skipped.
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("BEGIN:VCARD", StringComparison.OrdinalIgnoreCase) || line.StartsWith("END:VCARD", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                ParseVCardLine(line, contact);
            }
            // Compose FullName from name parts if FN is missing
            if (string.IsNullOrWhiteSpace(contact.FullName))
            {
                // Example: Prefix "Dr.", FirstName "Jane", empty MiddleName and LastName "Doe"
                // give FullName "Dr. Jane Doe"; empty parts are left out, so no double spaces
                // appear.
                var nameParts = new List<string>();
                if (!string.IsNullOrWhiteSpace(contact.Prefix)) nameParts.Add(contact.Prefix);
                if (!string.IsNullOrWhiteSpace(contact.FirstName)) nameParts.Add(contact.FirstName);
                if (!string.IsNullOrWhiteSpace(contact.MiddleName)) nameParts.Add(contact.MiddleName);
                if (!string.IsNullOrWhiteSpace(contact.LastName)) nameParts.Add(contact.LastName);
                if (!string.IsNullOrWhiteSpace(contact.Suffix)) nameParts.Add(contact.Suffix);
                if (nameParts.Any())
                {
                    contact.FullName = string.Join(" ", nameParts);
                }
            }
            return contact;
        }

        /// <summary>
        /// Parses a single vCard property line (e.g., TEL;TYPE=CELL;PREF=1:+1234567890).
        /// Supports parameter values and stores unknown X- properties as custom fields.
        /// </summary>
        private static void ParseVCardLine(string line, VCardContact contact)
        {
            // Find the colon separating property name+params from value, but handle quoted values
            int colonIdx = FindPropertyValueSeparator(line);
            // A line with no unquoted colon has no value part and is skipped without changing the
            // contact.
            if (colonIdx < 0) return;

            string propertyPart = line.Substring(0, colonIdx);
            string valuePart = line.Substring(colonIdx + 1);

            // Split property name and parameters (separated by ;)
            var propertyParts = propertyPart.Split(';');
            // Any group prefix up to the first dot is dropped, so "item1.EMAIL" becomes "EMAIL".
            // With no dot IndexOf returns -1 and Substring(0) keeps the whole name.
            string rawPropertyName = propertyParts[0].Substring(propertyParts[0].IndexOf('.') + 1);

            // Parse parameters
            var parameters = ParseVCardParameters(propertyParts.Skip(1).ToArray());

            // Names are upper-cased so the switch matches "tel" and "TEL" alike; custom fields are
            // stored under this upper-cased name too.
            string propertyName = rawPropertyName.ToUpperInvariant();

            // Handle decoding
            string decodedValue = DecodeVCardValue(valuePart);

            // Single-valued fields such as FN, TITLE or NOTE are overwritten by each later
            // occurrence, so the last one in the card wins. TEL, EMAIL, ADR, URL and CATEGORIES
            // add to lists and keep every occurrence.
            switch (propertyName)
            {
                case "VERSION":
                    contact.Version = decodedValue;
                    break;

                case "FN":
                    contact.FullName = decodedValue;
                    break;

                case "N":
                    ParseNameField(decodedValue, contact);
                    break;

                case "NICKNAME":
                    contact.Nickname = decodedValue;
                    break;

                case "ORG":
                    ParseOrgField(decodedValue, contact);
                    break;

                case "TITLE":
                    contact.Title = decodedValue;
                    break;

                case "TEL":
                    contact.Phones.Add(new PhoneEntry
                    {
                        Number = decodedValue,
                        Type = GetTypeParameter(parameters),
                        IsPreferred = IsPreferred(parameters)
                    });
                    break;

                case "EMAIL":
                    contact.Emails.Add(new EmailEntry
                    {
                        Address = decodedValue,
                        Type = GetTypeParameter(parameters),
                        IsPreferred = IsPreferred(parameters)
                    });
                    break;

                case "ADR":
                    contact.Addresses.Add(ParseAddressField(decodedValue, parameters));
                    break;

                case "URL":
                    contact.Urls.Add(new UrlEntry
                    {
                        Url = decodedValue,
                        Type = GetTypeParameter(parameters)
                    });
                    break;

                case "BDAY":
                    contact.Birthday = ParseDateValue(decodedValue);
                    break;

                case "ANNIVERSARY":
                    contact.Anniversary = ParseDateValue(decodedValue);
                    break;

                case "PHOTO":
                    contact.Photo = decodedValue;
                    break;

                case "NOTE":
                    contact.Note = decodedValue;
                    break;

                case "CATEGORIES":
                    // CATEGORIES is a comma list, so "Friends, Work" adds two trimmed entries.
                    contact.Categories.AddRange(decodedValue.Split(',').Select(c => c.Trim()));
                    break;

                case "UID":
                    contact.Uid = decodedValue;
                    break;

                case "REV":
                    contact.Rev = decodedValue;
                    break;

                case "X-ABADR":
                case "X-ABUID":
                case "X-ABLabel":
                    // Apple-specific fields are ignored
                    break;

                default:
                    // Store unknown X- prefixed properties as custom fields
                    if (propertyName.StartsWith("X-"))
                    {
                        // The dictionary indexer overwrites, so a repeated X- property keeps only
                        // its last value.
                        contact.CustomFields[propertyName] = decodedValue;
                    }
                    break;
            }
        }

        /// <summary>
        /// Finds the colon separating the property name+parameters from the value.
        /// Handles colons that may appear inside quoted strings.
        /// </summary>
        private static int FindPropertyValueSeparator(string line)
        {
            // Each double quote flips inQuotes, so a colon between a pair of quotes is skipped. In
            // X-A;LABEL="a:b":v the separator is the colon after the closing quote.
            bool inQuotes = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"') inQuotes = !inQuotes;
                if (c == ':' && !inQuotes) return i;
            }
            // -1 means every colon was inside quotes or there was no colon at all.
            return -1;
        }

        /// <summary>Parses semicolon-separated parameters from a vCard property line.</summary>
        private static Dictionary<string, string> ParseVCardParameters(string[] paramParts)
        {
            // Keys are compared case-insensitively, so "type" and "TYPE" land in the same entry.
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in paramParts)
            {
                if (string.IsNullOrWhiteSpace(part)) continue;
                // Format: KEY=VALUE or KEY=VALUE1,VALUE2 (comma-separated list)
                int eqIdx = part.IndexOf('=');
                // eqIdx > 0 requires a non-empty key; a part starting with "=" is treated like a
                // bare value and appended to TYPE.
                if (eqIdx > 0)
                {
                    string key = part.Substring(0, eqIdx);
                    // Surrounding double quotes are removed, so TYPE="WORK,VOICE" is stored as
                    // WORK,VOICE.
                    string value = part.Substring(eqIdx + 1).Trim('"');
                    // A repeated key overwrites the earlier value, while bare words are merged
                    // into TYPE instead. For example, ";HOME;VOICE" yields TYPE=HOME,VOICE.
                    dict[key] = value;
                }
                else
                {
                    // Parameter without value (e.g., "HOME") is treated as a TYPE
                    dict["TYPE"] = dict.ContainsKey("TYPE") ? dict["TYPE"] + "," + part : part;
                }
            }
            return dict;
        }

        /// <summary>Gets the TYPE parameter value.</summary>
        private static string GetTypeParameter(Dictionary<string, string> parameters)
        {
            // PREF entries are filtered case-insensitively, and the rest are lower-cased and then
            // title-cased with the current culture. "WORK,PREF,VOICE" gives "Work, Voice", and a
            // TYPE of only PREF gives an empty string.
            if (parameters.TryGetValue("TYPE", out var type))
            {
                // Handle compound types (e.g., "WORK,VOICE" → "Work, Voice")
                var types = type.Split(',').Where(t => !t.Equals("PREF", StringComparison.OrdinalIgnoreCase))
                    .Select(t => CultureInfo.CurrentCulture.TextInfo.ToTitleCase(t.ToLower()));
                return string.Join(", ", types);
            }
            // Properties with no TYPE parameter at all are labelled "Other".
            return "Other";
        }

        /// <summary>Checks if a field is marked as preferred.</summary>
        private static bool IsPreferred(Dictionary<string, string> parameters)
        {
            // When a TYPE parameter exists it alone decides the result, and the separate PREF
            // parameter is not checked.
            if (parameters.TryGetValue("TYPE", out var type))
            {
                // string.Contains here is an ordinal, case-sensitive substring test, so
                // TYPE=WORK,PREF matches but a lower-case "pref" does not.
                return type.Contains("PREF");
            }
            // VERSION 4.0 uses PREF=1 or PREF=true
            if (parameters.TryGetValue("PREF", out var pref))
            {
                // Only the exact text "1" or "true" in any case counts; other PREF numbers such as
                // "2" return false.
                return pref == "1" || pref.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        /// <summary>Decodes vCard value escaping (\n → newline, \, → comma, \; → semicolon, \: → colon).</summary>
        private static string DecodeVCardValue(string value)
        {
            // Null or empty values are returned unchanged, so a property with nothing after the
            // colon keeps an empty string.
            if (string.IsNullOrEmpty(value)) return value;
            // The replacements run in sequence on the growing result, so each one sees the output
            // of the previous ones. For example, "a\,b\;c" becomes "a,b;c".
            value = value.Replace("\\n", "\n")
                         .Replace("\\r", "\r")
                         .Replace("\\,", ",")
                         .Replace("\\;", ";")
                         .Replace("\\:", ":")
                         .Replace("\\\\", "\\");
            // Surrounding whitespace is trimmed, which also removes a newline decoded at either
            // end of the value.
            return value.Trim();
        }

        /// <summary>Parses the N (name) vCard field: LastName;FirstName;MiddleName;Prefix;Suffix</summary>
        private static void ParseNameField(string value, VCardContact contact)
        {
            // String.Split always returns at least one element, so LastName is always assigned,
            // even to an empty string.
            var parts = value.Split(';');
            // Components missing from a short N value leave the matching properties untouched. For
            // "Doe;Jane" only LastName and FirstName are set, and later parts keep any earlier
            // value.
            if (parts.Length >= 1) contact.LastName = parts[0];
            if (parts.Length >= 2) contact.FirstName = parts[1];
            if (parts.Length >= 3) contact.MiddleName = parts[2];
            if (parts.Length >= 4) contact.Prefix = parts[3];
            if (parts.Length >= 5) contact.Suffix = parts[4];
        }

        /// <summary>Parses the ORG (organization) vCard field: Organization;Department</summary>
        private static void ParseOrgField(string value, VCardContact contact)
        {
            var parts = value.Split(';');
            // Only the first two ORG components are read; further units after the second semicolon
            // are ignored.
            if (parts.Length >= 1) contact.Organization = parts[0];
            if (parts.Length >= 2) contact.Department = parts[1];
        }

        /// <summary>Parses the ADR (address) vCard field: POBox;Extended;Street;Locality;Region;PostalCode;Country</summary>
        private static AddressEntry ParseAddressField(string value, Dictionary<string, string> parameters)
        {
            // Positions follow the ADR layout, with locality stored as City and region as Region.
            var parts = value.Split(';');
            // A component that exists but is empty becomes an empty string; null appears only when
            // the value has too few semicolons to reach that position.
            return new AddressEntry
            {
                PoBox = parts.Length > 0 ? parts[0] : null,
                Extended = parts.Length > 1 ? parts[1] : null,
                Street = parts.Length > 2 ? parts[2] : null,
                City = parts.Length > 3 ? parts[3] : null,
                Region = parts.Length > 4 ? parts[4] : null,
                PostalCode = parts.Length > 5 ? parts[5] : null,
                Country = parts.Length > 6 ? parts[6] : null,
                Type = GetTypeParameter(parameters),
                IsPreferred = IsPreferred(parameters)
            };
        }

        /// <summary>Parses a date value from vCard (yyyyMMdd, yyyy-MM-dd, etc.)</summary>
        private static string ParseDateValue(string value)
        {
            // A blank BDAY or ANNIVERSARY value is stored as null rather than an empty string.
            if (string.IsNullOrWhiteSpace(value)) return null;
            // Try parsing common formats
            string[] formats = { "yyyyMMdd", "yyyy-MM-dd", "yyyy/MM/dd", "MM/dd/yyyy", "dd/MM/yyyy" };
            // Formats are tried in array order with exact matching, so a slash date whose first
            // number is 12 or less is read month-first. Only a first number above 12 falls through
            // to the day-first pattern.
            foreach (string format in formats)
            {
                if (DateTime.TryParseExact(value, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                {
                    // Any value that parses is normalised to year-month-day text with dashes.
                    return date.ToString("yyyy-MM-dd");
                }
            }
            // Values with a time part or any other layout fail every exact match and are kept
            // verbatim.
            return value; // Return as-is if can't parse
        }

        /// <summary>
        /// Converts a list of VCardContact objects into a StructuredDataSet
        /// with a "Contacts" table containing all standard fields.
        /// </summary>
        private static StructuredDataSet ConvertVCardsToStructuredData(List<VCardContact> contacts)
        {
            var dataSet = new StructuredDataSet();
            // EnsureTable supplies the "Contacts" table; each contact becomes one row in it.
            var contactsTable = dataSet.EnsureTable("Contacts");

            foreach (var contact in contacts)
            {
                // Column keys are case-insensitive, which lets GetRowValue on the writing side
                // find them regardless of case.
                var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

                // Standard contact fields
                row["Full Name"] = contact.FullName ?? "";
                row["First Name"] = contact.FirstName ?? "";
                row["Last Name"] = contact.LastName ?? "";
                row["Middle Name"] = contact.MiddleName ?? "";
                row["Prefix"] = contact.Prefix ?? "";
                row["Suffix"] = contact.Suffix ?? "";
                row["Nickname"] = contact.Nickname ?? "";
                row["Organization"] = contact.Organization ?? "";
                row["Title"] = contact.Title ?? "";
                row["Department"] = contact.Department ?? "";

                // Primary phone (preferred first)
                var primaryPhone = contact.Phones.FirstOrDefault(p => p.IsPreferred) ?? contact.Phones.FirstOrDefault();
                // The primary phone is the first preferred one, or else the first in file order;
                // with no phones both columns are empty strings.
                row["Phone"] = primaryPhone?.Number ?? "";
                row["Phone Type"] = primaryPhone?.Type ?? "";

                // Additional phones as columns
                var otherPhones = contact.Phones.Where(p => p != primaryPhone).ToList();
                // Up to three further phones go to "Phone 2" to "Phone 4" in file order. With five
                // phones where the second is preferred, Phone holds the second, Phone 2 to 4 hold
                // the first, third and fourth, and the fifth is not written. These columns exist
                // only in rows that have them.
                for (int i = 0; i < Math.Min(otherPhones.Count, 3); i++)
                {
                    row[$"Phone {i + 2}"] = otherPhones[i].Number;
                    row[$"Phone {i + 2} Type"] = otherPhones[i].Type;
                }

                // Primary email
                var primaryEmail = contact.Emails.FirstOrDefault(e => e.IsPreferred) ?? contact.Emails.FirstOrDefault();
                row["Email"] = primaryEmail?.Address ?? "";
                row["Email Type"] = primaryEmail?.Type ?? "";

                // Additional emails
                var otherEmails = contact.Emails.Where(e => e != primaryEmail).ToList();
                // Emails follow the same scheme: the primary is excluded by reference and at most
                // three more become "Email 2" to "Email 4".
                for (int i = 0; i < Math.Min(otherEmails.Count, 3); i++)
                {
                    row[$"Email {i + 2}"] = otherEmails[i].Address;
                    row[$"Email {i + 2} Type"] = otherEmails[i].Type;
                }

                // Primary address
                var primaryAddr = contact.Addresses.FirstOrDefault(a => a.IsPreferred) ?? contact.Addresses.FirstOrDefault();
                // The address columns are always written, either with values or as empty strings,
                // so every row carries the same address keys.
                if (primaryAddr != null)
                {
                    // "Address" holds FullAddress, the combined form from AddressEntry, beside the
                    // separate street, city, region, postal code and country columns.
                    row["Address"] = primaryAddr.FullAddress;
                    row["Address Street"] = primaryAddr.Street ?? "";
                    row["Address City"] = primaryAddr.City ?? "";
                    row["Address State"] = primaryAddr.Region ?? "";
                    row["Address Postal Code"] = primaryAddr.PostalCode ?? "";
                    row["Address Country"] = primaryAddr.Country ?? "";
                    row["Address Type"] = primaryAddr.Type ?? "";
                }
                else
                {
                    row["Address"] = "";
                    row["Address Street"] = "";
                    row["Address City"] = "";
                    row["Address State"] = "";
                    row["Address Postal Code"] = "";
                    row["Address Country"] = "";
                    row["Address Type"] = "";
                }

                // URLs
                var primaryUrl = contact.Urls.FirstOrDefault();
                // Only the first URL in file order is kept; further URL entries are not written to
                // the row.
                row["Website"] = primaryUrl?.Url ?? "";

                // Dates
                row["Birthday"] = contact.Birthday ?? "";
                row["Anniversary"] = contact.Anniversary ?? "";

                // Category
                row["Categories"] = string.Join("; ", contact.Categories);

                // Note
                row["Notes"] = contact.Note ?? "";

                // Photo, Version, Uid, Rev and CustomFields are not copied into the row, so they
                // are lost on the table side.
                contactsTable.Rows.Add(row);
            }

            return dataSet;
        }

        /// <summary>
        /// Loads a VCF file and converts it to a StructuredDataSet.
        /// </summary>
        private static StructuredDataSet LoadVCardAsStructuredData(string filePath)
        {
            // ParseVCardFile swallows its own exceptions, so an unreadable file also ends up here
            // with zero contacts.
            var contacts = ParseVCardFile(filePath);
            if (contacts.Count == 0)
            {
                // An empty result, whether from a read failure or from cards with no usable name,
                // becomes this single exception.
                throw new InvalidOperationException("No valid contacts found in the VCF file.");
            }
            return ConvertVCardsToStructuredData(contacts);
        }

        /// <summary>
        /// Converts a StructuredDataSet back to VCF 3.0 format.
        /// Each row generates a vCard block.
        /// </summary>
        private static string ConvertStructuredDataToVCard(StructuredDataSet dataSet)
        {
            // The output is built with AppendLine, so line endings follow Environment.NewLine.
            var sb = new StringBuilder();

            // Every row of every table becomes a card, not only rows from a "Contacts" table.
            foreach (var table in dataSet.Tables)
            {
                foreach (var row in table.Rows)
                {
                    sb.AppendLine("BEGIN:VCARD");
                    sb.AppendLine("VERSION:3.0");

                    // Detect contact fields from the row
                    string fullName = GetRowValue(row, "Full Name", "Name", "FullName");
                    // Each lookup tries its alias column names in order and takes the first
                    // non-blank value.
                    string firstName = GetRowValue(row, "First Name", "FirstName", "Given Name");
                    string lastName = GetRowValue(row, "Last Name", "LastName", "Family Name", "Surname");
                    string middleName = GetRowValue(row, "Middle Name", "MiddleName");

                    // FN (formatted name)
                    if (!string.IsNullOrWhiteSpace(fullName))
                    {
                        // A non-blank full name is written as FN; otherwise first and last names
                        // are joined, and a row with neither gets no FN line.
                        sb.AppendLine($"FN:{EscapeVCardValue(fullName)}");
                    }
                    else if (!string.IsNullOrWhiteSpace(firstName) || !string.IsNullOrWhiteSpace(lastName))
                    {
                        // Example: first name "Jane" with no last name gives "Jane " before Trim,
                        // so FN is "Jane".
                        sb.AppendLine($"FN:{EscapeVCardValue((firstName + " " + lastName).Trim())}");
                    }

                    // N (structured name) - Last;First;Middle;Prefix;Suffix
                    if (!string.IsNullOrWhiteSpace(lastName) || !string.IsNullOrWhiteSpace(firstName))
                    {
                        // Prefix and suffix slots are always left empty, and null name parts
                        // escape to empty strings, so N keeps its five semicolon-separated
                        // positions.
                        sb.AppendLine($"N:{EscapeVCardValue(lastName)};{EscapeVCardValue(firstName)};{EscapeVCardValue(middleName)};;");
                    }

                    // Organization
                    string org = GetRowValue(row, "Organization", "Company", "Org");
                    // ORG gets a single component; a department column is not read.
                    if (!string.IsNullOrWhiteSpace(org))
                    {
                        sb.AppendLine($"ORG:{EscapeVCardValue(org)}");
                    }

                    // Title
                    string jobTitle = GetRowValue(row, "Title", "Job Title", "Position");
                    if (!string.IsNullOrWhiteSpace(jobTitle))
                    {
                        sb.AppendLine($"TITLE:{EscapeVCardValue(jobTitle)}");
                    }

                    // Phone
                    AddVCardPhone(sb, row, "Phone", "Phone Type", "TEL");
                    // Phones come from the primary column, two numbered columns and three
                    // fixed-type columns, and each writes a TEL line only when that column has a
                    // number.
                    AddVCardPhone(sb, row, "Phone 2", "Phone 2 Type", "TEL");
                    AddVCardPhone(sb, row, "Phone 3", "Phone 3 Type", "TEL");
                    AddVCardPhone(sb, row, "Mobile", null, "TEL;TYPE=CELL");
                    AddVCardPhone(sb, row, "Work Phone", null, "TEL;TYPE=WORK");
                    AddVCardPhone(sb, row, "Home Phone", null, "TEL;TYPE=HOME");

                    // Email
                    AddVCardEmail(sb, row, "Email", "Email Type");
                    // Email lines follow the same pattern, and the Work and Personal columns pass
                    // no type key, so they are written as plain EMAIL.
                    AddVCardEmail(sb, row, "Email 2", "Email 2 Type");
                    AddVCardEmail(sb, row, "Email 3", "Email 3 Type");
                    AddVCardEmail(sb, row, "Work Email", null);
                    AddVCardEmail(sb, row, "Personal Email", null);

                    // Address
                    string street = GetRowValue(row, "Address Street", "Street", "Address");
                    string city = GetRowValue(row, "Address City", "City");
                    string state = GetRowValue(row, "Address State", "State", "Region");
                    string zip = GetRowValue(row, "Address Postal Code", "Postal Code", "ZIP", "Zip Code");
                    string country = GetRowValue(row, "Address Country", "Country");
                    // GetRowValue skips blank values, so when "Address Street" is empty the
                    // combined "Address" column is used as the street. An ADR line is written only
                    // if street or city has text.
                    if (!string.IsNullOrWhiteSpace(street) || !string.IsNullOrWhiteSpace(city))
                    {
                        // PO box and extended address stay empty, and the type is always WORK
                        // whatever the row's address type says.
                        sb.AppendLine($"ADR;TYPE=WORK:;;{EscapeVCardValue(street)};{EscapeVCardValue(city)};{EscapeVCardValue(state)};{EscapeVCardValue(zip)};{EscapeVCardValue(country)}");
                    }

                    // URL
                    string website = GetRowValue(row, "Website", "URL", "Web", "Homepage");
                    if (!string.IsNullOrWhiteSpace(website))
                    {
                        // The website and the BDAY value below are written without
                        // EscapeVCardValue, so their text goes out verbatim.
                        sb.AppendLine($"URL:{website}");
                    }

                    // Birthday
                    string bday = GetRowValue(row, "Birthday", "Birth Date", "DOB");
                    if (!string.IsNullOrWhiteSpace(bday))
                    {
                        sb.AppendLine($"BDAY:{bday}");
                    }

                    // Note
                    string notes = GetRowValue(row, "Notes", "Note", "Comments");
                    if (!string.IsNullOrWhiteSpace(notes))
                    {
                        sb.AppendLine($"NOTE:{EscapeVCardValue(notes)}");
                    }

                    sb.AppendLine("END:VCARD");
                    // The empty line after END:VCARD separates cards; the reader's
                    // RemoveEmptyEntries drops it again.
                    sb.AppendLine(); // Blank line between vCards
                }
            }

            return sb.ToString();
        }

        /// <summary>Gets a non-empty value from a row, trying multiple key names.</summary>
        private static string GetRowValue(Dictionary<string, object> row, params string[] keys)
        {
            // A key that is missing, null, or has a blank ToString() result is passed over, and
            // the next alias is tried.
            foreach (string key in keys)
            {
                if (row.TryGetValue(key, out var val) && val != null)
                {
                    string str = val.ToString();
                    if (!string.IsNullOrWhiteSpace(str)) return str;
                }
            }
            // null means none of the aliases had usable text.
            return null;
        }

        /// <summary>Adds a TEL property to vCard output.</summary>
        private static void AddVCardPhone(StringBuilder sb, Dictionary<string, object> row, string phoneKey, string typeKey, string prefix)
        {
            string number = GetRowValue(row, phoneKey);
            // No number means no TEL line, even if a type column has a value.
            if (string.IsNullOrWhiteSpace(number)) return;

            // Callers pass a null typeKey for fixed-type columns, so no type lookup happens and
            // the prefix is used.
            string type = typeKey != null ? GetRowValue(row, typeKey) : null;
            if (!string.IsNullOrWhiteSpace(type))
            {
                // A type from the row replaces the prefix, so the whole type text is upper-cased
                // and written as TYPE; "Work" becomes TYPE=WORK. The number itself is not escaped.
                sb.AppendLine($"TEL;TYPE={type.ToUpperInvariant()}:{number}");
            }
            else
            {
                // The prefix carries the property name and any fixed TYPE, for example
                // "TEL;TYPE=CELL".
                sb.AppendLine($"{prefix}:{number}");
            }
        }

        /// <summary>Adds an EMAIL property to vCard output.</summary>
        private static void AddVCardEmail(StringBuilder sb, Dictionary<string, object> row, string emailKey, string typeKey)
        {
            string email = GetRowValue(row, emailKey);
            if (string.IsNullOrWhiteSpace(email)) return;

            string type = typeKey != null ? GetRowValue(row, typeKey) : null;
            if (!string.IsNullOrWhiteSpace(type))
            {
                // As with phones, a row type is upper-cased into the TYPE parameter, and the
                // address is written unescaped.
                sb.AppendLine($"EMAIL;TYPE={type.ToUpperInvariant()}:{email}");
            }
            else
            {
                sb.AppendLine($"EMAIL:{email}");
            }
        }

        /// <summary>Escapes special characters for vCard property values.</summary>
        private static string EscapeVCardValue(string value)
        {
            // Null or empty input yields an empty string, so missing name or address parts become
            // empty positions.
            if (string.IsNullOrEmpty(value)) return "";
            // Backslashes are doubled first, so the backslashes added for commas, semicolons and
            // newlines are not doubled again. Carriage returns are dropped, so CRLF text becomes a
            // single "\n", and colons are left as they are.
            return value.Replace("\\", "\\\\")
                        .Replace(",", "\\,")
                        .Replace(";", "\\;")
                        .Replace("\n", "\\n")
                        .Replace("\r", "");
        }

        #endregion


        private static bool HandleXhtmlOutput(string inputPath, string inputExt, string outputPath, string tempFolder,
    string quality, ConversionOptions.LayoutPreservation layoutOption, string fonts,
    bool preserveHyperlinks, bool optimizeImages, ConversionOptions conversionOptions = null)
        {
            // .docx, .odt and .html/.htm go straight to XHTML; .doc, .rtf, .txt and .pdf are first
            // turned into temp.docx in tempFolder.
            switch (inputExt)
            {
                case ".docx":
                    return ConvertDocxToXhtmlViaLibreOffice(inputPath, outputPath, conversionOptions);

                case ".odt":
                    return ConvertOdtToXhtmlViaLibreOffice(inputPath, outputPath, conversionOptions);

                case ".html":
                case ".htm":
                    return ConvertHtmlToXhtmlViaLibreOffice(inputPath, outputPath, conversionOptions);

                case ".doc":
                    // A failed first step breaks out of the switch to the final false.
                    if (ConvertDocToDocxViaLibreOffice(inputPath, tempFolder + @"\temp.docx"))
                        return ConvertDocxToXhtmlViaLibreOffice(tempFolder + @"\temp.docx", outputPath, conversionOptions);
                    break;

                case ".rtf":
                    if (ConvertRtfToDocxViaLibreOffice(inputPath, tempFolder + @"\temp.docx", conversionOptions))
                        return ConvertDocxToXhtmlViaLibreOffice(tempFolder + @"\temp.docx", outputPath, conversionOptions);
                    break;

                case ".txt":
                    if (ConvertTxtToDocxViaLibreOffice(inputPath, tempFolder + @"\temp.docx", conversionOptions))
                        return ConvertDocxToXhtmlViaLibreOffice(tempFolder + @"\temp.docx", outputPath, conversionOptions);
                    break;

                case ".pdf":
                    // The PDF route is the only one that passes the quality, layout, font,
                    // hyperlink and image settings, all to the PDF to DOCX step.
                    if (ConvertPdfToDocx(inputPath, tempFolder + @"\temp.docx", tempFolder,
                        quality, layoutOption, fonts, preserveHyperlinks, optimizeImages))
                        return ConvertDocxToXhtmlViaLibreOffice(tempFolder + @"\temp.docx", outputPath, conversionOptions);
                    break;

                default:
                    // The default case also catches Markdown and other plain-text extensions; .txt
                    // never reaches it because its own case comes first.
                    if (IsMarkdownExtension(inputExt) || PlainTextExtensions.Contains(inputExt))
                    {
                        string tempDocxPath = System.IO.Path.Combine(tempFolder, "temp.docx");
                        bool markdownToDocx = IsMarkdownExtension(inputExt)
                            ? ConvertMarkdownToDocx(inputPath, tempDocxPath)
                            : ConvertTxtToDocxViaLibreOffice(inputPath, tempDocxPath, conversionOptions);

                        if (markdownToDocx)
                            return ConvertDocxToXhtmlViaLibreOffice(tempDocxPath, outputPath, conversionOptions);
                        return false;
                    }

                    // Any remaining extension is reported through ConversionErrorHandler as a
                    // NotSupportedException and the method returns false without throwing.
                    ConversionErrorHandler.LogError("XHTML Output",
                        new NotSupportedException($"Conversion from {inputExt} to .xhtml is not supported"), true);
                    return false;
            }

            // Reached only after a break, which happens when the first step of a two-step route
            // fails.
            return false;
        }

    }
}
