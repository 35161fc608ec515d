/*
 * Runs two conversion paths for the document processor. The first is a fallback that extracts
 * embedded images from PDF, Office, OpenDocument, RTF and legacy Word/PowerPoint inputs, and
 * judges success by whether the output file ends up non-empty. The second produces GIS output.
 * Inputs listed in GisInputs are read into a GeoJSON.Net FeatureCollection from KML via SharpKml,
 * from GeoJSON via Newtonsoft tokens, or from shapefiles. Any other input has its text extracted
 * and scanned for decimal latitude/longitude pairs, which become point features. Both GIS paths
 * end in a FeatureCollection that is written either as indented UTF-8 GeoJSON or as KML 2.2
 * through a recursive XmlWriter geometry writer, and most failures become a false result or an
 * empty collection rather than an exception.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using GeoJSON.Net.Feature;
using GeoJSON.Net.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Formatting = Newtonsoft.Json.Formatting;

namespace Selmelia.Modules
{
    public static partial class DocumentProcessor
    {
        /// <summary>
        /// Returns true only when image extraction was requested and a non-empty file exists at
        /// outputPath afterwards. When extractImagesToFolder is false, nothing is extracted and the
        /// result is false after the output directory has been created. Invalid input or output
        /// paths also give false rather than an exception.
        /// </summary>
        private static bool HandleFallbackOutput(string inputPath, string inputExt, string outputPath, bool extractImagesToFolder, string imagesFolder, bool watermarkEnabled, string watermarkText, ConversionOptions.WatermarkPosition watermarkPos, double watermarkOpacity, int watermarkSize, bool optimizeImages, string quality)
        {
            if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(outputPath))
            {
                return false;
            }

            try
            {
                // GetDirectoryName can return an empty string for a bare file name, so the
                // directory is created only when there is a non-blank folder part.
                string outputDirectory = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrWhiteSpace(outputDirectory) && !Directory.Exists(outputDirectory))
                {
                    Directory.CreateDirectory(outputDirectory);
                }

                if (extractImagesToFolder)
                {
                    try
                    {
                        // The null-conditional keeps a null extension from throwing; null simply
                        // falls through to the default case. Lowercasing makes ".PDF" and ".pdf"
                        // pick the same branch.
                        string normalizedInputExt = inputExt?.ToLowerInvariant();
                        switch (normalizedInputExt)
                        {
                            case ".pdf":
                                // Quality defaults to "High" when none is given, and the watermark
                                // position is passed as its enum member name. The RTF, DOC and PPT
                                // branches below take neither quality nor image-optimization
                                // arguments.
                                ExtractPdfImagesFromPdf(inputPath, outputPath, imagesFolder, watermarkEnabled, watermarkText, watermarkPos.ToString(), watermarkOpacity, watermarkSize, optimizeImages, quality ?? "High");
                                break;
                            case ".docx":
                            case ".docm":
                                // Each ZIP-based format opens its archive in a using block, so the
                                // archive is disposed as soon as its extractor returns, even if
                                // the extractor throws.
                                using (var archive = ZipFile.OpenRead(inputPath))
                                {
                                    ExtractDocxImages(archive, outputPath, false, imagesFolder, watermarkEnabled, watermarkText, watermarkPos.ToString(), watermarkOpacity, watermarkSize, optimizeImages, quality ?? "High");
                                }
                                break;
                            case ".odt":
                            case ".ott":
                                using (var archive = ZipFile.OpenRead(inputPath))
                                {
                                    ExtractOdtImages(archive, outputPath, false, imagesFolder, watermarkEnabled, watermarkText, watermarkPos.ToString(), watermarkOpacity, watermarkSize, optimizeImages, quality ?? "High");
                                }
                                break;
                            case ".pptx":
                            case ".pptm":
                                using (var archive = ZipFile.OpenRead(inputPath))
                                {
                                    ExtractPptxImages(archive, outputPath, false, imagesFolder, watermarkEnabled, watermarkText, watermarkPos.ToString(), watermarkOpacity, watermarkSize, optimizeImages, quality ?? "High");
                                }
                                break;
                            case ".xlsx":
                            case ".xlsm":
                                using (var archive = ZipFile.OpenRead(inputPath))
                                {
                                    ExtractXlsxImages(archive, outputPath, false, imagesFolder, watermarkEnabled, watermarkText, watermarkPos.ToString(), watermarkOpacity, watermarkSize, optimizeImages, quality ?? "High");
                                }
                                break;
                            case ".rtf":
                                ExtractRtfImages(inputPath, outputPath, imagesFolder, watermarkEnabled, watermarkText, watermarkPos.ToString(), watermarkOpacity, watermarkSize);
                                break;
                            case ".doc":
                                ExtractDocImages(inputPath, outputPath, imagesFolder, watermarkEnabled, watermarkText, watermarkPos.ToString(), watermarkOpacity, watermarkSize);
                                break;
                            case ".ppt":
                                ExtractPptImages(inputPath, outputPath, imagesFolder, watermarkEnabled, watermarkText, watermarkPos.ToString(), watermarkOpacity, watermarkSize);
                                break;
                            // Extensions not listed here extract nothing; the result then depends
                            // only on whether outputPath already held a non-empty file.
                            default:
                                break;
                        }
                    }
                    catch (Exception)
                    {
                        // Image extraction failed, but continue with fallback
                    }
                }

                // This check runs even when extraction threw and the error was swallowed above, so
                // a partially written but non-empty output still counts as success.
                if (extractImagesToFolder && File.Exists(outputPath))
                {
                    var fileInfo = new FileInfo(outputPath);
                    if (fileInfo.Length > 0)
                    {
                        // Success
                        return true;
                    }
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike the fallback handler, this method throws for a missing input file or a blank
        /// output path instead of returning false. Every later failure is reported as false by the
        /// methods it calls.
        /// </summary>
        private static bool HandleGisOutput(string inputPath, string inputExt, string outputPath, string outputExt)
        {
            if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
            {
                throw new FileNotFoundException($"Input file not found: {inputPath}");
            }

            if (string.IsNullOrWhiteSpace(outputPath))
            {
                throw new ArgumentException("Output path cannot be null or empty");
            }

            // Extensions outside GisInputs are treated as ordinary documents and searched for
            // coordinates in their text. Only true GIS formats go through structured geometry
            // parsing.
            if (!GisInputs.Contains(inputExt))
            {
                return ConvertDocumentTextToGis(inputPath, inputExt, outputPath, outputExt);
            }

            return ConvertGisDocument(inputPath, outputPath, inputExt, outputExt);
        }

        /// <summary>
        /// Writes output even when no coordinates are found. For GeoJSON this is an empty
        /// FeatureCollection; for KML it is a document whose description says nothing was detected.
        /// In contrast, ConvertGisDocument returns false when it reads zero features. An output
        /// extension other than .geojson or .kml yields false without writing anything.
        /// </summary>
        private static bool ConvertDocumentTextToGis(string inputPath, string inputExt, string outputPath, string outputExt)
        {
            try
            {
                string outputDirectory = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrWhiteSpace(outputDirectory) && !Directory.Exists(outputDirectory))
                {
                    Directory.CreateDirectory(outputDirectory);
                }

                string extractedText = ExtractTextForGisFallback(inputPath, inputExt);
                var features = ExtractCoordinateFeaturesFromText(extractedText, inputPath);

                if (string.Equals(outputExt, ".geojson", StringComparison.OrdinalIgnoreCase))
                {
                    File.WriteAllText(outputPath, JsonConvert.SerializeObject(features, Formatting.Indented), Encoding.UTF8);
                    // Success is judged only by the file existing after the write; any exception
                    // from serialization or IO is caught below and returned as false.
                    return File.Exists(outputPath);
                }

                if (string.Equals(outputExt, ".kml", StringComparison.OrdinalIgnoreCase))
                {
                    return WriteGeoJsonFeaturesToKml(features, outputPath, inputPath, inputExt);
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Picks a text source by extension. PDFs are read page by page with PdfPig, and
        /// plain-text, .txt and .csv files are read whole. Everything else goes through
        /// TryExtractPlainText. Any failure, including a null extraction result, gives an empty
        /// string, which the coordinate scanner turns into an empty collection.
        /// </summary>
        private static string ExtractTextForGisFallback(string inputPath, string inputExt)
        {
            try
            {
                if (string.Equals(inputExt, ".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    var pdfText = new StringBuilder();
                    using (var document = UglyToad.PdfPig.PdfDocument.Open(inputPath))
                    {
                        foreach (var page in document.GetPages())
                        {
                            // AppendLine puts each page on its own line, so a latitude at the end
                            // of one page and a longitude at the start of the next are separated
                            // by a newline rather than run together.
                            pdfText.AppendLine(page.Text);
                        }
                    }

                    return pdfText.ToString();
                }

                if (PlainTextExtensions.Contains(inputExt) || string.Equals(inputExt, ".txt", StringComparison.OrdinalIgnoreCase) || string.Equals(inputExt, ".csv", StringComparison.OrdinalIgnoreCase))
                {
                    return File.ReadAllText(inputPath);
                }

                // A new GUID in "N" format gives each call its own temporary folder, so concurrent
                // conversions do not share or delete each other's working files.
                string extractionOutputFolder = Path.Combine(Path.GetTempPath(), $"selmelia_gis_text_{Guid.NewGuid():N}");
                try
                {
                    Directory.CreateDirectory(extractionOutputFolder);

                    // Runs the general plain-text extractor with fixed settings: "Medium" quality,
                    // automatic layout, "KeepOriginal", and both boolean flags off. Only the
                    // returned text is used here; whatever it writes into the temporary folder is
                    // discarded.
                    return TryExtractPlainText(inputPath, inputExt, extractionOutputFolder, "Medium", ConversionOptions.LayoutPreservation.Auto, "KeepOriginal", false, false) ?? string.Empty;
                }
                finally
                {
                    // Cleanup errors are swallowed so that a locked temporary file cannot replace
                    // an already extracted result with an exception.
                    try
                    {
                        if (Directory.Exists(extractionOutputFolder))
                        {
                            Directory.Delete(extractionOutputFolder, true);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Scans the text with DecimalCoordinatePairRegex and turns each distinct pair into a Point
        /// feature. Each feature carries a running name, the source file name, and the raw latitude
        /// and longitude as properties. Matches whose groups fail to parse are skipped silently.
        /// </summary>
        private static FeatureCollection ExtractCoordinateFeaturesFromText(string text, string inputPath)
        {
            var features = new FeatureCollection();
            if (string.IsNullOrWhiteSpace(text))
            {
                return features;
            }

            // The counter rises only for features that are kept, so names stay consecutive
            // ("Coordinate 1", "Coordinate 2", …) even when duplicates or unparseable matches are
            // skipped.
            int counter = 1;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (Match match in DecimalCoordinatePairRegex.Matches(text))
            {
                // Parsing uses the invariant culture, so "." is the decimal separator whatever the
                // machine's locale. Under a locale such as German, "48.8566" would otherwise be
                // misread.
                if (!double.TryParse(match.Groups["lat"].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double latitude))
                {
                    continue;
                }

                if (!double.TryParse(match.Groups["lon"].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double longitude))
                {
                    continue;
                }

                // Rounding to six decimals before de-duplicating means "48.8566, 2.3522" and
                // "48.85660, 2.35220" both give the key "48.856600,2.352200". Only the first is
                // kept. Pairs that differ only beyond the sixth decimal place also collapse into
                // one.
                string coordinateKey = $"{latitude:F6},{longitude:F6}";
                if (!seen.Add(coordinateKey))
                {
                    continue;
                }

                var properties = new Dictionary<string, object>
                {
                    ["name"] = $"Coordinate {counter}",
                    ["source"] = Path.GetFileName(inputPath),
                    ["latitude"] = latitude,
                    ["longitude"] = longitude
                };

                // GeoJSON.Net's Position takes latitude first, while the serialized GeoJSON
                // coordinate array is written as [longitude, latitude].
                features.Features.Add(new Feature(new Point(new Position(latitude, longitude)), properties));
                counter++;
            }

            return features;
        }

        /// <summary>
        /// Builds a SharpKml file holding a single Document, named after the input file, whose
        /// description states that no decimal coordinates were found.
        /// </summary>
        private static SharpKml.Engine.KmlFile CreateEmptyKmlDocument(string inputPath, string inputExt)
        {
            var document = new SharpKml.Dom.Document
            {
                Name = Path.GetFileNameWithoutExtension(inputPath),
                Description = new SharpKml.Dom.Description
                {
                    Text = $"Selmelia created a valid KML document from {inputExt}, but no decimal latitude/longitude coordinates were detected."
                }
            };

            SharpKml.Dom.Element root = new SharpKml.Dom.Kml { Feature = document };
            return SharpKml.Engine.KmlFile.Create(root, false);
        }

        /// <summary>
        /// Converts a recognized GIS input into GeoJSON or KML through a shared FeatureCollection.
        /// Both branches read the input the same way, and both treat zero features as a logged
        /// failure, so no empty output file is produced. An unrecognized input extension maps to an
        /// empty collection and is reported through that same "no features" path. An output
        /// extension other than .geojson or .kml returns false.
        /// </summary>
        private static bool ConvertGisDocument(string inputPath, string outputPath, string inputExt, string outputExt)
        {
            try
            {
                string outputDirectory = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrWhiteSpace(outputDirectory) && !Directory.Exists(outputDirectory))
                {
                    Directory.CreateDirectory(outputDirectory);
                }

                string normalizedInputExt = inputExt?.ToLowerInvariant();
                if (string.Equals(outputExt, ".geojson", StringComparison.OrdinalIgnoreCase))
                {
                    FeatureCollection features = null;
                    try
                    {
                        features = normalizedInputExt switch
                        {
                            ".kml" => ConvertKmlToGeoJsonFeatureCollection(inputPath),
                            ".shp" => ConvertShapefileToGeoJsonFeatureCollection(inputPath),
                            ".geojson" => ReadGeoJsonFeatureCollection(inputPath),
                            _ => new FeatureCollection()
                        };
                    }
                    catch (Exception ex)
                    {
                        // The readers mostly catch their own errors and return an empty
                        // collection. This catch mainly covers exceptions raised outside them,
                        // such as from the shapefile reader, and those are logged with the
                        // original exception.
                        ConversionErrorHandler.LogError("GIS Conversion", ex, continueOnError: false);
                        return false;
                    }

                    // Collapses null, missing and empty results into one error, so unreadable
                    // input and input with no geometry are logged the same way.
                    if (features == null || features.Features == null || features.Features.Count == 0)
                    {
                        ConversionErrorHandler.LogError("GIS Conversion", new InvalidDataException($"No geographic features could be read from the {inputExt} input."), continueOnError: false);
                        return false;
                    }

                    File.WriteAllText(outputPath, JsonConvert.SerializeObject(features, Formatting.Indented), Encoding.UTF8);

                    return File.Exists(outputPath);
                }

                if (string.Equals(outputExt, ".kml", StringComparison.OrdinalIgnoreCase))
                {
                    FeatureCollection features = null;
                    try
                    {
                        features = normalizedInputExt switch
                        {
                            ".geojson" => ReadGeoJsonFeatureCollection(inputPath),
                            ".kml" => ConvertKmlToGeoJsonFeatureCollection(inputPath),
                            ".shp" => ConvertShapefileToGeoJsonFeatureCollection(inputPath),
                            _ => new FeatureCollection()
                        };
                    }
                    catch (Exception ex)
                    {
                        ConversionErrorHandler.LogError("GIS Conversion", ex, continueOnError: false);
                        return false;
                    }

                    if (features == null || features.Features == null || features.Features.Count == 0)
                    {
                        ConversionErrorHandler.LogError("GIS Conversion", new InvalidDataException($"No geographic features could be read from the {inputExt} input."), continueOnError: false);
                        return false;
                    }

                    // Round-trips are allowed: a .kml input with .kml output is parsed into
                    // features and written out again, so any KML content that AppendKmlFeature
                    // does not carry over is dropped.
                    return WriteGeoJsonFeaturesToKml(features, outputPath, inputPath, inputExt);
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads a file of GeoJSON into a FeatureCollection. A missing file, blank content, invalid
        /// JSON or any conversion exception all give an empty collection rather than an error.
        /// </summary>
        private static FeatureCollection ReadGeoJsonFeatureCollection(string inputPath)
        {
            if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
            {
                return new FeatureCollection();
            }

            try
            {
                string json = File.ReadAllText(inputPath);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return new FeatureCollection();
                }

                JToken token = JToken.Parse(json);
                return ConvertGeoJsonTokenToFeatureCollection(token);
            }
            catch (Exception)
            {
                return new FeatureCollection();
            }
        }

        /// <summary>
        /// Normalizes any GeoJSON shape into a FeatureCollection. A JSON array is flattened
        /// recursively, so [[featureA], featureB] gives both features in document order. A
        /// FeatureCollection or a Feature is deserialized directly. A bare geometry is wrapped in a
        /// Feature with an empty property set. Tokens without a "type" produce nothing.
        /// </summary>
        private static FeatureCollection ConvertGeoJsonTokenToFeatureCollection(JToken token)
        {
            var collection = new FeatureCollection();
            if (token == null)
            {
                return collection;
            }

            if (token.Type == JTokenType.Array)
            {
                foreach (var child in token.Children())
                {
                    var childCollection = ConvertGeoJsonTokenToFeatureCollection(child);
                    foreach (var feature in childCollection.Features)
                    {
                        collection.Features.Add(feature);
                    }
                }

                return collection;
            }

            string typeName = token["type"]?.Value<string>();
            if (string.IsNullOrWhiteSpace(typeName))
            {
                return collection;
            }

            // The type name is matched case-insensitively here, so "featurecollection" is accepted
            // as well as the standard spelling.
            if (string.Equals(typeName, "FeatureCollection", StringComparison.OrdinalIgnoreCase))
            {
                return token.ToObject<FeatureCollection>() ?? collection;
            }

            if (string.Equals(typeName, "Feature", StringComparison.OrdinalIgnoreCase))
            {
                var feature = token.ToObject<Feature>();
                if (feature != null)
                {
                    collection.Features.Add(feature);
                }

                return collection;
            }

            // Any other type name is tried as a geometry; unknown names such as "Topology" return
            // null and add nothing.
            var geometry = ParseGeoJsonGeometry(token);
            if (geometry != null)
            {
                collection.Features.Add(new Feature(geometry, new Dictionary<string, object>()));
            }

            return collection;
        }

        /// <summary>
        /// Maps the seven GeoJSON geometry types, compared in lowercase, to their GeoJSON.Net
        /// classes. Unknown types and deserialization failures both return null rather than
        /// throwing.
        /// </summary>
        private static IGeometryObject ParseGeoJsonGeometry(JToken token)
        {
            string typeName = token?["type"]?.Value<string>();
            if (string.IsNullOrWhiteSpace(typeName))
            {
                return null;
            }

            try
            {
                return typeName.ToLowerInvariant() switch
                {
                    "point" => token.ToObject<Point>(),
                    "multipoint" => token.ToObject<MultiPoint>(),
                    "linestring" => token.ToObject<LineString>(),
                    "multilinestring" => token.ToObject<MultiLineString>(),
                    "polygon" => token.ToObject<Polygon>(),
                    "multipolygon" => token.ToObject<MultiPolygon>(),
                    "geometrycollection" => token.ToObject<GeometryCollection>(),
                    _ => null
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Streams the features as KML 2.2 with the XmlWriter, which creates or overwrites
        /// outputPath. Features with no geometry are skipped before any Placemark is opened. When
        /// no Placemark receives supported geometry, a description is added so the file still
        /// explains itself.
        /// </summary>
        private static bool WriteGeoJsonFeaturesToKml(FeatureCollection features, string outputPath, string inputPath, string inputExt)
        {
            features ??= new FeatureCollection();

            var settings = new XmlWriterSettings
            {
                Encoding = new UTF8Encoding(false),
                Indent = true,
                OmitXmlDeclaration = false
            };

            using (XmlWriter writer = XmlWriter.Create(outputPath, settings))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("kml", "http://www.opengis.net/kml/2.2");
                writer.WriteStartElement("Document");
                writer.WriteElementString("name", Path.GetFileNameWithoutExtension(inputPath));

                int placemarkCount = 0;
                // The null check on feature and geometry must come before WriteKmlPlacemark,
                // because that method reads feature.Properties and would throw on a null feature.
                foreach (var feature in features.Features)
                {
                    if (feature?.Geometry == null)
                    {
                        continue;
                    }

                    if (WriteKmlPlacemark(writer, feature))
                    {
                        placemarkCount++;
                    }
                }

                // The count covers only placemarks whose geometry was actually written. A
                // placemark with unsupported geometry is still in the file, with its name and
                // data, but it does not count here.
                if (placemarkCount == 0)
                {
                    writer.WriteElementString("description", $"Selmelia created a valid KML document from {inputExt}, but no supported GIS geometry was detected.");
                }

                writer.WriteEndElement(); // Document
                writer.WriteEndElement(); // kml
                writer.WriteEndDocument();
            }

            return File.Exists(outputPath);
        }

        /// <summary>
        /// Writes one Placemark with a name, every property as ExtendedData, and then the geometry.
        /// It returns whether the geometry was supported. The Placemark element is closed either
        /// way, so the XML stays well-formed when the geometry is skipped.
        /// </summary>
        private static bool WriteKmlPlacemark(XmlWriter writer, Feature feature)
        {
            writer.WriteStartElement("Placemark");

            // "Feature" is the default name when the properties have no "name" key or it is null.
            // A non-string name is written through its ToString().
            string name = "Feature";
            if (feature.Properties != null && feature.Properties.TryGetValue("name", out object nameValue) && nameValue != null)
            {
                name = nameValue.ToString();
            }

            writer.WriteElementString("name", name);

            if (feature.Properties != null && feature.Properties.Any())
            {
                writer.WriteStartElement("ExtendedData");
                foreach (var property in feature.Properties)
                {
                    writer.WriteStartElement("Data");
                    writer.WriteAttributeString("name", property.Key);
                    // Null property values become empty value elements rather than being left out,
                    // so every property key appears in the KML.
                    writer.WriteElementString("value", property.Value?.ToString() ?? string.Empty);
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
            }

            bool hasGeometry = WriteKmlGeometry(writer, feature.Geometry);
            writer.WriteEndElement();
            return hasGeometry;
        }

        /// <summary>
        /// Converts one GeoJSON geometry into the KML element of the same kind. Multi-part types
        /// and geometry collections are wrapped in MultiGeometry by recursion. The return value
        /// reports whether anything supported was written.
        /// </summary>
        private static bool WriteKmlGeometry(XmlWriter writer, IGeometryObject geometry)
        {
            switch (geometry)
            {
                // The pattern requires a concrete Position, so a Point whose coordinates are some
                // other IPosition implementation falls to the default case and is reported as
                // unsupported.
                case Point point when point.Coordinates is Position position:
                    writer.WriteStartElement("Point");
                    writer.WriteElementString("coordinates", FormatKmlCoordinate(position));
                    writer.WriteEndElement();
                    return true;

                case LineString lineString:
                    writer.WriteStartElement("LineString");
                    writer.WriteElementString("coordinates", FormatKmlCoordinates(lineString.Coordinates.OfType<Position>()));
                    writer.WriteEndElement();
                    return true;

                // A polygon always counts as written, even with no rings, because WriteKmlPolygon
                // still emits an (empty) Polygon element.
                case Polygon polygon:
                    WriteKmlPolygon(writer, polygon);
                    return true;

                case MultiPoint multiPoint:
                    return WriteKmlMultiGeometry(writer, multiPoint.Coordinates);

                case MultiLineString multiLineString:
                    return WriteKmlMultiGeometry(writer, multiLineString.Coordinates);

                case MultiPolygon multiPolygon:
                    return WriteKmlMultiGeometry(writer, multiPolygon.Coordinates);

                case GeometryCollection geometryCollection:
                    return WriteKmlMultiGeometry(writer, geometryCollection.Geometries);

                default:
                    return false;
            }
        }

        /// <summary>
        /// Emits a MultiGeometry whose children are written by recursion through WriteKmlGeometry,
        /// so nested collections become nested MultiGeometry elements. The wrapper element is
        /// written even when no child is supported; it then returns false, which means its
        /// placemark is not counted. A null sequence writes nothing at all.
        /// </summary>
        private static bool WriteKmlMultiGeometry(XmlWriter writer, IEnumerable<IGeometryObject> geometries)
        {
            if (geometries == null)
            {
                return false;
            }

            writer.WriteStartElement("MultiGeometry");
            int geometryCount = 0;
            foreach (var geometry in geometries)
            {
                if (WriteKmlGeometry(writer, geometry))
                {
                    geometryCount++;
                }
            }

            writer.WriteEndElement();
            return geometryCount > 0;
        }

        /// <summary>
        /// Follows the GeoJSON ring order: the first ring becomes the outer boundary, and each
        /// later ring becomes its own innerBoundaryIs. A polygon with three rings therefore gives
        /// one outer and two inner boundaries. Ring orientation and closure are written as given.
        /// </summary>
        private static void WriteKmlPolygon(XmlWriter writer, Polygon polygon)
        {
            writer.WriteStartElement("Polygon");
            var rings = polygon.Coordinates?.ToList() ?? new List<LineString>();
            if (rings.Count > 0)
            {
                writer.WriteStartElement("outerBoundaryIs");
                writer.WriteStartElement("LinearRing");
                writer.WriteElementString("coordinates", FormatKmlCoordinates(rings[0].Coordinates.OfType<Position>()));
                writer.WriteEndElement(); // LinearRing
                writer.WriteEndElement(); // outerBoundaryIs
            }

            foreach (var innerRing in rings.Skip(1))
            {
                writer.WriteStartElement("innerBoundaryIs");
                writer.WriteStartElement("LinearRing");
                writer.WriteElementString("coordinates", FormatKmlCoordinates(innerRing.Coordinates.OfType<Position>()));
                writer.WriteEndElement(); // LinearRing
                writer.WriteEndElement(); // innerBoundaryIs
            }

            writer.WriteEndElement(); // Polygon
        }

        /// <summary>
        /// Joins the tuples with single spaces, as the KML coordinates element requires; an empty
        /// sequence gives an empty string.
        /// </summary>
        private static string FormatKmlCoordinates(IEnumerable<Position> positions)
        {
            return string.Join(" ", positions.Select(FormatKmlCoordinate));
        }

        /// <summary>
        /// Writes "longitude,latitude,altitude" in KML order, with altitude 0 when missing, so
        /// latitude 48.85 and longitude 2.35 give "2.35,48.85,0". Formatting with the invariant
        /// culture keeps "." for decimals, so locale commas cannot clash with the comma separators.
        /// </summary>
        private static string FormatKmlCoordinate(Position position)
        {
            double altitude = position.Altitude ?? 0;
            return string.Create(CultureInfo.InvariantCulture, $"{position.Longitude},{position.Latitude},{altitude}");
        }

        /// <summary>
        /// Parses a KML file with SharpKml and collects its placemarks as GeoJSON features, walking
        /// depth-first through nested Documents and Folders. A missing file, a parse error, or a
        /// root element that is not kml all give an empty collection.
        /// </summary>
        private static FeatureCollection ConvertKmlToGeoJsonFeatureCollection(string inputPath)
        {
            if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
            {
                return new FeatureCollection();
            }

            try
            {
                using (var stream = File.OpenRead(inputPath))
                {
                    var parser = new SharpKml.Base.Parser();
                    parser.Parse(stream, true);
                    var kml = parser.Root as SharpKml.Dom.Kml;

                    var features = new FeatureCollection();
                    if (kml?.Feature != null)
                    {
                        var accumulated = new List<Feature>();
                        AppendKmlFeature(kml.Feature, accumulated);
                        foreach (var feature in accumulated)
                        {
                            features.Features.Add(feature);
                        }
                    }

                    return features;
                }
            }
            catch (Exception)
            {
                return new FeatureCollection();
            }
        }

        /// <summary>
        /// Appends the features found under one KML node to the list, in document order. Placemarks
        /// are converted directly, and Documents and Folders are walked recursively. Any other KML
        /// feature type falls through and is ignored.
        /// </summary>
        private static void AppendKmlFeature(SharpKml.Dom.Feature feature, IList<Feature> features)
        {
            switch (feature)
            {
                // Placemarks without geometry, or whose geometry ConvertKmlGeometry cannot convert
                // (returns null), are dropped. Only a non-empty name and description are copied
                // into the properties.
                case SharpKml.Dom.Placemark placemark when placemark.Geometry != null:
                    var geometry = ConvertKmlGeometry(placemark.Geometry);
                    if (geometry != null)
                    {
                        var properties = new Dictionary<string, object>();
                        if (!string.IsNullOrEmpty(placemark.Name))
                        {
                            properties["name"] = placemark.Name;
                        }

                        if (!string.IsNullOrEmpty(placemark.Description?.Text))
                        {
                            properties["description"] = placemark.Description.Text;
                        }

                        features.Add(new Feature(geometry, properties));
                    }
                    break;

                case SharpKml.Dom.Document document:
                    foreach (var child in document.Features)
                    {
                        AppendKmlFeature(child, features);
                    }
                    break;

                case SharpKml.Dom.Folder folder:
                    foreach (var child in folder.Features)
                    {
                        AppendKmlFeature(child, features);
                    }
                    break;
            }
        }
    }
}
