/*
 * Translates map geometry between three models and prepares PDFs and images for export. Shapefile
 * records pass through NetTopologySuite into a GeoJSON FeatureCollection, KML geometry becomes
 * GeoJSON through ConvertKmlGeometry, and a FeatureCollection becomes a KML document through
 * ConvertGeoJsonToKml and its per-geometry helper. ApplyPdfSecurity rewrites a PDF in place with
 * passwords, permission flags and an encryption level, setting each through reflection so that
 * properties absent from the loaded PdfSharp build are skipped. The image helpers pick a source
 * attribute from an HTML img node, resolve it to a System.Drawing image from a data URI, URL or
 * file path, and derive a filesystem-friendly name for it. No state is shared; each method works
 * only on its arguments.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text;
using System.Drawing;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using DocumentFormat.OpenXml.Packaging;
using Markdig;
using HtmlAgilityPack;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Wordprocessing;
using SharpCompress.Common;
using SharpCompress.Readers;
using SharpCompress.Writers;
using Newtonsoft.Json;
using GeoJSON.Net.Feature;
using GeoJSON.Net.Geometry;
using PdfSharp.Drawing;
using NetTopologySuite.Geometries;
using Newtonsoft.Json.Linq;
using NetTopologySuite.IO;
using PdfSharp.Pdf.Security;
using PdfSharp.Pdf;
using PdfiumViewer;
using SharpKml.Engine;
using System.Net.Mail;
using System.Windows.Media.Animation;
using PdfSharp.Pdf.IO;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using GeoJSON.Net;
using NetTopologySuite;
using ExcelDataReader;

namespace Selmelia.Modules
{
    public static partial class DocumentProcessor
    {
        
        /// <summary>
        /// Helper method to convert KML geometry to GeoJSON geometry objects.
        /// </summary>
        private static GeoJSON.Net.Geometry.IGeometryObject ConvertKmlGeometry(SharpKml.Dom.Geometry geometry)
        {
            // Recursive KML-to-GeoJSON mapping that handles Point, LineString, Polygon and
            // MultipleGeometry; any other KML geometry kind yields null, which callers must
            // expect.
            if (geometry is SharpKml.Dom.Point point)
            {
                // GeoJSON.Net's Position takes latitude first, then longitude and altitude, so the
                // KML vector's fields map across by name rather than by X/Y position.
                return new GeoJSON.Net.Geometry.Point(new GeoJSON.Net.Geometry.Position(
                    point.Coordinate.Latitude,
                    point.Coordinate.Longitude,
                    point.Coordinate.Altitude));
            }
            else if (geometry is SharpKml.Dom.LineString line)
            {
                // Each coordinate is cast to IPosition so the list matches the LineString
                // constructor's element type.
                var coords = line.Coordinates.Select(c => (GeoJSON.Net.Geometry.IPosition)new GeoJSON.Net.Geometry.Position(
                    c.Latitude,
                    c.Longitude,
                    c.Altitude)).ToList();
                return new GeoJSON.Net.Geometry.LineString(coords);
            }
            else if (geometry is SharpKml.Dom.Polygon polygon)
            {
                // GeoJSON expects the exterior ring first and holes after it, so the outer
                // boundary is added before any inner boundary is looped over.
                var lineStrings = new List<GeoJSON.Net.Geometry.LineString>();
                
                // Outer boundary
                if (polygon.OuterBoundary?.LinearRing != null)
                {
                    var outerCoords = polygon.OuterBoundary.LinearRing.Coordinates
                        .Select(c => (GeoJSON.Net.Geometry.IPosition)new GeoJSON.Net.Geometry.Position(c.Latitude, c.Longitude, c.Altitude))
                        .ToList();
                    lineStrings.Add(new GeoJSON.Net.Geometry.LineString(outerCoords));
                }
                
                // Inner boundaries (holes)
                if (polygon.InnerBoundary != null)
                {
                    // Inner boundaries without a LinearRing are skipped, so the hole count in the
                    // output can be lower than in the KML.
                    foreach (var innerBoundary in polygon.InnerBoundary)
                    {
                        if (innerBoundary.LinearRing != null)
                        {
                            var innerCoords = innerBoundary.LinearRing.Coordinates
                                .Select(c => (GeoJSON.Net.Geometry.IPosition)new GeoJSON.Net.Geometry.Position(c.Latitude, c.Longitude, c.Altitude))
                                .ToList();
                            lineStrings.Add(new GeoJSON.Net.Geometry.LineString(innerCoords));
                        }
                    }
                }
                
                return new GeoJSON.Net.Geometry.Polygon(lineStrings);
            }
            else if (geometry is SharpKml.Dom.MultipleGeometry multiGeom)
            {
                // Nested geometries go through this same method, and unsupported members come back
                // null and are filtered out, so a MultipleGeometry never carries null entries.
                var geometries = multiGeom.Geometry.Select(ConvertKmlGeometry)
                    .Where(g => g != null)
                    .ToList();
                
                return new GeoJSON.Net.Geometry.GeometryCollection(geometries);
            }

            // Reached for geometry types not matched above and for a null argument, since a null
            // matches none of the type patterns.
            return null;
        }

        /// <summary>
        /// Convert Shapefile to GeoJSON FeatureCollection using NetTopologySuite.
        /// </summary>
        private static FeatureCollection ConvertShapefileToGeoJsonFeatureCollection(string inputPath)
        {
            // Reads every shapefile record and builds one GeoJSON feature per record whose
            // geometry could be converted.
            var collection = new FeatureCollection();
            // The factory stamps SRID 4326 on the geometries it builds; it labels them only and
            // does not reproject coordinates, so the shapefile's own coordinate values are passed
            // through unchanged.
            var factory = NetTopologySuite.NtsGeometryServices.Instance.CreateGeometryFactory(4326);

            // The reader is disposed at the end of the method, which closes the shapefile and its
            // attribute table.
            using var reader = new NetTopologySuite.IO.ShapefileDataReader(inputPath, factory);
            var header = reader.DbaseHeader;
            
            while (reader.Read())
            {
                // A record whose geometry converts to null, including a null shape, is dropped
                // entirely along with its attributes.
                var geometry = ConvertNtsGeometryToGeoJson(reader.Geometry);
                if (geometry != null)
                {
                    // Keys are case-insensitive, so two DBF fields whose names differ only in case
                    // share one entry and the later field's value wins.
                    var properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    
                    // Read all DBF attributes
                    for (int i = 0; i < header.NumFields; i++)
                    {
                        string fieldName = header.Fields[i].Name;
                        // The reader's ordinal 0 is the geometry column, so attribute field i is
                        // read at ordinal i + 1.
                        object value = reader.GetValue(i + 1);
                        properties[fieldName] = value;
                    }
                    
                    collection.Features.Add(new Feature(geometry, properties));
                }
            }
            
            return collection;
        }

        /// <summary>
        /// Convert NetTopologySuite.Geometries.Geometry to GeoJSON geometry.
        /// </summary>
        private static GeoJSON.Net.Geometry.IGeometryObject ConvertNtsGeometryToGeoJson(NetTopologySuite.Geometries.Geometry geometry)
        {
            // The type checks run from most specific to least: MultiPolygon, MultiLineString and
            // MultiPoint all derive from GeometryCollection in NetTopologySuite, so the multi-part
            // cases must be tested before the collection branch or they would fall into it.
            // Coordinates are written as Position(Y, X) because Position takes latitude first; any
            // Z or M value is dropped.
            if (geometry is NetTopologySuite.Geometries.Point point)
            {
                // Force X,Y coordinate order (never Z/M or altitude)
                return new GeoJSON.Net.Geometry.Point(new GeoJSON.Net.Geometry.Position(point.Y, point.X));
            }
            else if (geometry is NetTopologySuite.Geometries.LineString line)
            {
                // Force X,Y coordinate order (never Z/M or altitude)
                var coords = line.Coordinates.Select(c => 
                    (GeoJSON.Net.Geometry.IPosition)new GeoJSON.Net.Geometry.Position(c.Y, c.X)).ToList();
                // A LinearRing derives from LineString in NetTopologySuite, so a bare ring also
                // lands in this branch and becomes a LineString.
                return new GeoJSON.Net.Geometry.LineString(coords);
            }
            else if (geometry is NetTopologySuite.Geometries.Polygon polygon)
            {
                var lineStrings = new List<GeoJSON.Net.Geometry.LineString>();
                
                // Outer boundary
                var outerCoords = polygon.ExteriorRing.Coordinates
                    .Select(c => (GeoJSON.Net.Geometry.IPosition)new GeoJSON.Net.Geometry.Position(c.Y, c.X)).ToList();
                // The exterior ring is always added first, even when it is empty, so the holes
                // that follow keep their positions after it.
                lineStrings.Add(new GeoJSON.Net.Geometry.LineString(outerCoords));
                
                // Inner boundaries (holes)
                foreach (var hole in polygon.Holes)
                {
                    var holeCoords = hole.Coordinates
                        .Select(c => (GeoJSON.Net.Geometry.IPosition)new GeoJSON.Net.Geometry.Position(c.Y, c.X)).ToList();
                    lineStrings.Add(new GeoJSON.Net.Geometry.LineString(holeCoords));
                }
                
                return new GeoJSON.Net.Geometry.Polygon(lineStrings);
            }
            else if (geometry is NetTopologySuite.Geometries.MultiPolygon multiPolygon)
            {
                // Each member polygon is converted by recursion and cast back, which holds because
                // the Polygon branch always returns a GeoJSON Polygon.
                var polygons = multiPolygon.Geometries.Cast<NetTopologySuite.Geometries.Polygon>()
                    .Select(p => (GeoJSON.Net.Geometry.Polygon)ConvertNtsGeometryToGeoJson(p))
                    .ToList();
                return new GeoJSON.Net.Geometry.MultiPolygon(polygons);
            }
            else if (geometry is NetTopologySuite.Geometries.MultiLineString multiLine)
            {
                var lines = multiLine.Geometries.Cast<NetTopologySuite.Geometries.LineString>()
                    .Select(l => (GeoJSON.Net.Geometry.LineString)ConvertNtsGeometryToGeoJson(l))
                    .ToList();
                return new GeoJSON.Net.Geometry.MultiLineString(lines);
            }
            else if (geometry is NetTopologySuite.Geometries.GeometryCollection geometryCollection)
            {
                // A MultiPoint reaches this branch and becomes a GeometryCollection of Points
                // rather than a GeoJSON MultiPoint; unconvertible members are filtered out.
                var geometries = geometryCollection.Geometries
                    .Select(ConvertNtsGeometryToGeoJson)
                    .Where(g => g != null)
                    .ToList();
                return new GeoJSON.Net.Geometry.GeometryCollection(geometries);
            }

            // Reached for a null geometry and for any type not matched above.
            return null;
        }

        /// <summary>
        /// Convert GeoJSON FeatureCollection to KmlFile.
        /// </summary>
        private static SharpKml.Engine.KmlFile ConvertGeoJsonToKml(GeoJSON.Net.Feature.FeatureCollection featureCollection)
        {
            // Builds one KML Document holding a Placemark per feature whose geometry converts.
            // Features whose geometry maps to null are skipped, so the placemark count can be
            // smaller than the feature count.
            var document = new SharpKml.Dom.Document();
            
            foreach (var feature in featureCollection.Features)
            {
                // The geometry is converted first so that a feature without a KML equivalent never
                // produces an empty placemark.
                var kmlGeometry = ConvertGeoJsonGeometryToKml(feature.Geometry);
                if (kmlGeometry != null)
                {
                    // The name comes from a "name" property when one exists, even if its value is
                    // null, which leaves the placemark unnamed; only a missing key or a null
                    // property bag gives the literal "Feature".
                    var placemark = new SharpKml.Dom.Placemark();
                    
                    // Set placemark name from feature properties
                    placemark.Name = feature.Properties != null && 
                        feature.Properties.TryGetValue("name", out var nameObj) 
                            ? nameObj?.ToString() 
                            : "Feature";
                    
                    placemark.Geometry = kmlGeometry;
                    
                    // Add extended data from feature properties
                    if (feature.Properties != null && feature.Properties.Any())
                    {
                        // Every property, including the one used for the name, is copied into
                        // ExtendedData as text; null values become null data values.
                        var extendedData = new SharpKml.Dom.ExtendedData();
                        foreach (var prop in feature.Properties)
                        {
                            var data = new SharpKml.Dom.Data
                            {
                                Name = prop.Key,
                                Value = prop.Value?.ToString()
                            };
                            extendedData.AddData(data);
                        }
                        placemark.ExtendedData = extendedData;
                    }
                    
                    document.AddFeature(placemark);
                }
            }
            
            var kml = new SharpKml.Dom.Kml { Feature = document };
            // The Document is wrapped in a root Kml element before the file object is created
            // around it.
            return SharpKml.Engine.KmlFile.Create(kml, false);
        }

        /// <summary>
        /// Helper method to convert GeoJSON geometry to KML geometry.
        /// </summary>
        private static SharpKml.Dom.Geometry ConvertGeoJsonGeometryToKml(GeoJSON.Net.Geometry.IGeometryObject geometry)
        {
            // The inverse of ConvertKmlGeometry, with Multi* types and GeometryCollection
            // flattened into KML MultipleGeometry by recursion. A missing altitude becomes 0 in
            // every branch, so a round trip turns a 2D position into one with altitude 0.
            if (geometry is GeoJSON.Net.Geometry.Point point)
            {
                // A Point whose coordinates are not a concrete Position skips this block and falls
                // through to the null at the end of the method.
                if (point.Coordinates is GeoJSON.Net.Geometry.Position pos)
                {
                    return new SharpKml.Dom.Point
                    {
                        Coordinate = new SharpKml.Base.Vector(
                            pos.Latitude, 
                            pos.Longitude, 
                            pos.Altitude ?? 0)
                    };
                }
            }
            else if (geometry is GeoJSON.Net.Geometry.LineString line)
            {
                var lineString = new SharpKml.Dom.LineString();
                // OfType keeps only concrete Position entries; any other IPosition implementation
                // is silently left out of the line.
                foreach (var c in line.Coordinates.OfType<GeoJSON.Net.Geometry.Position>())
                {
                    lineString.Coordinates.Add(new SharpKml.Base.Vector(
                        c.Latitude,
                        c.Longitude,
                        c.Altitude ?? 0));
                }
                return lineString;
            }
            else if (geometry is GeoJSON.Net.Geometry.Polygon polygon)
            {
                var kmlPolygon = new SharpKml.Dom.Polygon();
                
                // Outer boundary (first line string)
                var outerBoundary = polygon.Coordinates.FirstOrDefault();
                // The first ring is taken as the outer boundary, matching GeoJSON's rule that the
                // exterior ring comes first.
                if (outerBoundary != null)
                {
                    var linearRing = new SharpKml.Dom.LinearRing();
                    foreach (var c in outerBoundary.Coordinates.OfType<GeoJSON.Net.Geometry.Position>())
                    {
                        linearRing.Coordinates.Add(new SharpKml.Base.Vector(
                            c.Latitude,
                            c.Longitude,
                            c.Altitude ?? 0));
                    }
                    kmlPolygon.OuterBoundary = new SharpKml.Dom.OuterBoundary { LinearRing = linearRing };
                }

                // Inner boundaries (holes, every later line string)
                foreach (var innerBoundary in polygon.Coordinates.Skip(1))
                {
                    // Every ring after the first becomes an inner boundary, in the same order as
                    // in the GeoJSON polygon.
                    var innerRing = new SharpKml.Dom.LinearRing();
                    foreach (var c in innerBoundary.Coordinates.OfType<GeoJSON.Net.Geometry.Position>())
                    {
                        innerRing.Coordinates.Add(new SharpKml.Base.Vector(
                            c.Latitude,
                            c.Longitude,
                            c.Altitude ?? 0));
                    }
                    kmlPolygon.AddInnerBoundary(new SharpKml.Dom.InnerBoundary { LinearRing = innerRing });
                }
                
                return kmlPolygon;
            }
            else if (geometry is GeoJSON.Net.Geometry.MultiPolygon multiPolygon)
            {
                // Each member polygon is passed back through this method, so it gets the same ring
                // handling as a standalone Polygon.
                var multipleGeom = new SharpKml.Dom.MultipleGeometry();
                foreach (var poly in multiPolygon.Coordinates)
                {
                    multipleGeom.AddGeometry(ConvertGeoJsonGeometryToKml(poly));
                }
                return multipleGeom;
            }
            else if (geometry is GeoJSON.Net.Geometry.MultiPoint multiPoint)
            {
                var multipleGeom = new SharpKml.Dom.MultipleGeometry();
                foreach (var pt in multiPoint.Coordinates)
                {
                    multipleGeom.AddGeometry(ConvertGeoJsonGeometryToKml(pt));
                }
                return multipleGeom;
            }
            else if (geometry is GeoJSON.Net.Geometry.MultiLineString multiLine)
            {
                var multipleGeom = new SharpKml.Dom.MultipleGeometry();
                foreach (var lineItem in multiLine.Coordinates)
                {
                    multipleGeom.AddGeometry(ConvertGeoJsonGeometryToKml(lineItem));
                }
                return multipleGeom;
            }
            else if (geometry is GeoJSON.Net.Geometry.GeometryCollection geometryCollection)
            {
                var multipleGeom = new SharpKml.Dom.MultipleGeometry();
                foreach (var geom in geometryCollection.Geometries)
                {
                    multipleGeom.AddGeometry(ConvertGeoJsonGeometryToKml(geom));
                }
                return multipleGeom;
            }

            // Reached for an unsupported geometry type or a null argument; ConvertGeoJsonToKml
            // then skips the feature.
            return null;
        }

        /// <summary>
        /// Apply PDF security settings (passwords, encryption level, and permissions).
        /// </summary>
        private static void ApplyPdfSecurity(string pdfPath, string userPassword, string ownerPassword,
            ConversionOptions.EncryptionLevel encryption, bool allowPrinting, bool allowCopying, 
            bool allowModifying, bool allowAnnotations)
        {
            // Modifies the PDF at pdfPath in place. The passwords are set first, then every
            // permission flag under each property name it may have, then the encryption level, and
            // the file is saved last so that all settings are written together. Any failure after
            // the path check, including from opening the file, is rethrown wrapped in
            // InvalidOperationException.
            try
            {
                // A blank path or a file that does not exist is a silent no-op rather than an
                // error.
                if (string.IsNullOrWhiteSpace(pdfPath) || !File.Exists(pdfPath))
                {
                    return;
                }

                // Modify mode is needed so the same document object can be changed and saved back.
                var document = PdfSharp.Pdf.IO.PdfReader.Open(pdfPath, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
                var settings = document.SecuritySettings;

                string effectiveUserPassword = userPassword;
                // When no owner password is supplied, a random 32-character GUID string in "N"
                // format is used instead. It is not returned or stored, so the settings still get
                // an owner password but no caller knows its value.
                string effectiveOwnerPassword = string.IsNullOrWhiteSpace(ownerPassword)
                    ? Guid.NewGuid().ToString("N")
                    : ownerPassword;

                // A blank user password leaves UserPassword unset, so the file opens without a
                // prompt while the owner password still carries the permission restrictions.
                if (!string.IsNullOrWhiteSpace(effectiveUserPassword))
                {
                    settings.UserPassword = effectiveUserPassword;
                }

                // PdfSharp ownerPassword is required whenever encryption is configured.
                settings.OwnerPassword = effectiveOwnerPassword;

                // Keep compatibility across different PdfSharp builds: some expose a single
                // PermitFullQualityPrint, while others expose both PermitPrint and
                // PermitFullQualityPrint. We apply values dynamically and ignore missing ones.
                TrySetSecurityPermission(settings, "PermitPrint", allowPrinting);
                TrySetSecurityPermission(settings, "PermitFullQualityPrint", allowPrinting);

                // Keep copy-related flags in sync across PdfSharp variants.
                TrySetSecurityPermission(settings, "PermitExtractContent", allowCopying);
                TrySetSecurityPermission(settings, "PermitContentExtraction", allowCopying);
                TrySetSecurityPermission(settings, "PermitAccessibilityExtractContent", allowCopying);

                // Keep modify-related flags in sync across PdfSharp variants.
                TrySetSecurityPermission(settings, "PermitModifyContent", allowModifying);
                TrySetSecurityPermission(settings, "PermitModifyDocument", allowModifying);
                TrySetSecurityPermission(settings, "PermitAssembleDocument", allowModifying);

                // Keep annotation/form-fill flags in sync across PdfSharp variants.
                TrySetSecurityPermission(settings, "PermitModifyAnnotations", allowAnnotations);
                TrySetSecurityPermission(settings, "PermitAnnotations", allowAnnotations);
                TrySetSecurityPermission(settings, "PermitFormsFill", allowAnnotations);

                // The level is chosen by name matching against whatever enum the library's
                // DocumentSecurityLevel property uses; see that helper for the selection rules.
                TrySetDocumentSecurityLevel(settings, encryption);

                // Saving to the same path overwrites the original file.
                document.Save(pdfPath);
            }
            catch (Exception ex)
            {
                // The wrapper keeps the original exception as InnerException so the underlying
                // cause stays available.
                throw new InvalidOperationException("Failed to apply PDF security settings.", ex);
            }
        }

        /// <summary>
        /// Set document encryption level using whichever enum the installed PdfSharp version exposes.
        /// </summary>
        private static void TrySetDocumentSecurityLevel(PdfSharp.Pdf.Security.PdfSecuritySettings settings, ConversionOptions.EncryptionLevel encryption)
        {
            // Finds the DocumentSecurityLevel property by reflection and picks an enum member by
            // matching substrings of its names. If the property is missing, read-only or has no
            // members, or if anything throws, the level is left as it was.
            if (settings == null)
            {
                return;
            }

            try
            {
                // GetProperty looks only at public instance properties here, so a non-public
                // property counts as missing.
                var prop = settings.GetType().GetProperty("DocumentSecurityLevel");
                if (prop == null || !prop.CanWrite)
                {
                    return;
                }

                var enumType = prop.PropertyType;
                var names = Enum.GetNames(enumType);
                if (names == null || names.Length == 0)
                {
                    return;
                }

                // Used only when nothing else matches: the member named "None" in any case, or
                // otherwise the first member in declaration order.
                string fallback = names.FirstOrDefault(n => n.Equals("None", StringComparison.OrdinalIgnoreCase)) ?? names.First();
                string keyword;
                // Each option maps to a substring looked for in the enum's member names;
                // unrecognised values are treated as no encryption.
                switch (encryption)
                {
                    case ConversionOptions.EncryptionLevel.Bit40:
                        keyword = "40";
                        break;
                    case ConversionOptions.EncryptionLevel.Bit128:
                        keyword = "128";
                        break;
                    case ConversionOptions.EncryptionLevel.Bit256AES:
                        keyword = "256";
                        break;
                    default:
                        keyword = "None";
                        break;
                }

                // Trace for an enum whose names are None, Encrypted40Bit and Encrypted128Bit:
                // Bit40 finds "40" and picks Encrypted40Bit; Bit128 picks the first name
                // containing "128" or "aes", here Encrypted128Bit; Bit256AES finds no "256", so
                // the middle step picks the first name containing "128"; any other value matches
                // only "None". Matches are taken in enum declaration order, so the first hit wins.
                string selected = names.FirstOrDefault(n =>
                {
                    if (keyword == "None")
                    {
                        return n.Equals("None", StringComparison.OrdinalIgnoreCase);
                    }

                    return n.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0 ||
                           (keyword == "128" && n.IndexOf("aes", StringComparison.OrdinalIgnoreCase) >= 0);
                })
                    // A requested level the library lacks takes its 128-bit level, not no encryption.
                    ?? (keyword == "None" ? null : names.FirstOrDefault(n => n.IndexOf("128", StringComparison.OrdinalIgnoreCase) >= 0))
                    ?? fallback;

                // Enum.Parse is given a name taken from the enum's own names, so it resolves to a
                // member of that type.
                object parsed = Enum.Parse(enumType, selected);
                prop.SetValue(settings, parsed);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Set permission flags only when the installed PdfSharp version exposes them.
        /// </summary>
        private static void TrySetSecurityPermission(PdfSharp.Pdf.Security.PdfSecuritySettings settings, string propertyName, bool value)
        {
            // Sets one boolean permission by name. A property that is missing, read-only or not of
            // type bool is skipped, and exceptions are swallowed, so a flag the library lacks
            // leaves the document unchanged instead of failing the whole operation.
            if (settings == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return;
            }

            try
            {
                var prop = settings.GetType().GetProperty(propertyName);
                // The exact bool type check keeps this from trying to write a value into a
                // differently typed property that happens to share the name.
                if (prop == null || !prop.CanWrite || prop.PropertyType != typeof(bool))
                {
                    return;
                }

                prop.SetValue(settings, value);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Resolves an image reference in this order: data URI, absolute URI (file or http/https),
        /// rooted or UNC path, then a path relative to baseDirectory and then fallbackDirectory.
        /// Every path returns a cloned image or null; errors are swallowed and give null.
        /// </summary>
        private static Image LoadImageFromSource(string src, string baseDirectory, string fallbackDirectory = null)
        {
            if (string.IsNullOrWhiteSpace(src))
            {
                return null;
            }

            Image img = null;

            try
            {
                src = src.Trim();
                // Query strings and fragments are cut off before any parsing, so "a.png?v=1" is
                // looked up as "a.png".
                string cleanSrc = RemoveQueryAndFragment(src);
                // Only directories that exist are kept, and the fallback is added only if it
                // differs from the base, compared without regard to case, so no directory is
                // searched twice.
                var candidateDirs = new List<string>();
                if (!string.IsNullOrWhiteSpace(baseDirectory) && Directory.Exists(baseDirectory))
                {
                    candidateDirs.Add(baseDirectory);
                }

                if (!string.IsNullOrWhiteSpace(fallbackDirectory) &&
                    Directory.Exists(fallbackDirectory) &&
                    !candidateDirs.Contains(fallbackDirectory, StringComparer.OrdinalIgnoreCase))
                {
                    candidateDirs.Add(fallbackDirectory);
                }

                if (cleanSrc.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                {
                    // The metadata is the text between the five characters of "data:" and the
                    // first comma; a URI with no comma, or with the comma right at index 0, yields
                    // null.
                    var commaIndex = cleanSrc.IndexOf(',');
                    if (commaIndex > 0)
                    {
                        var metadata = cleanSrc.Substring(5, commaIndex - 5);
                        var payload = cleanSrc.Substring(commaIndex + 1);
                        byte[] bytes;

                        // Only a ";base64" suffix marks a base64 payload; other payloads are
                        // treated as percent-encoded text and turned into their UTF-8 bytes.
                        if (metadata.EndsWith(";base64", StringComparison.OrdinalIgnoreCase))
                        {
                            bytes = Convert.FromBase64String(payload);
                        }
                        else
                        {
                            bytes = Encoding.UTF8.GetBytes(Uri.UnescapeDataString(payload));
                        }

                        if (bytes != null && bytes.Length > 0)
                        {
                            using var ms = new MemoryStream(bytes);
                            using var decoded = Image.FromStream(ms);
                            // The decoded image is cloned so that the result does not depend on
                            // the memory stream, which is disposed when this block ends; GDI+
                            // images loaded from a stream need that stream to stay open.
                            img = (Image)decoded.Clone();
                        }
                    }

                    return img;
                }

                // An absolute URI always returns from this block, so a URI with a scheme other
                // than file or http/https yields null without trying the directory search.
                if (Uri.TryCreate(cleanSrc, UriKind.Absolute, out var uri))
                {
                    if (uri.IsFile)
                    {
                        var localPath = Uri.UnescapeDataString(uri.LocalPath);
                        if (File.Exists(localPath))
                        {
                            using var loaded = Image.FromFile(localPath);
                            img = (Image)loaded.Clone();
                        }
                    }
                    else if (uri.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    {
                        // A download failure is swallowed here, so a bad URL gives null rather
                        // than reaching the outer handler.
                        try
                        {
                            using var http = new HttpClient();
                            http.Timeout = TimeSpan.FromSeconds(30);
                            // The download blocks the calling thread for up to the 30-second
                            // timeout set above.
                            var bytes = http.GetByteArrayAsync(uri).ConfigureAwait(false).GetAwaiter().GetResult();
                            if (bytes != null && bytes.Length > 0)
                            {
                                using var ms = new MemoryStream(bytes);
                                using var loaded = Image.FromStream(ms);
                                img = (Image)loaded.Clone();
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                    }

                    // A file URI that points to a missing file also ends here with null.
                    return img;
                }

                // Both slash styles are mapped to the platform separator, and a leading "./" is
                // then dropped so the path combines cleanly with the candidate directories.
                var normalizedRelative = cleanSrc.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
                if (normalizedRelative.StartsWith($".{Path.DirectorySeparatorChar}"))
                {
                    normalizedRelative = normalizedRelative.Substring(2);
                }

                // Percent-escapes are decoded after normalizing, so "my%20pic.png" is looked up as
                // "my pic.png".
                normalizedRelative = Uri.UnescapeDataString(normalizedRelative);

                // A colon in the second character marks a drive-letter path such as C:\x.png; two
                // leading separators mark a UNC path.
                bool isRooted = normalizedRelative.Length > 1 && normalizedRelative[1] == ':'; // e.g., C:\
                bool isUncOrRooted = normalizedRelative.StartsWith(new string(Path.DirectorySeparatorChar, 2), StringComparison.Ordinal);

                // A rooted path that does not exist is not returned here; it goes on to the
                // directory search.
                if ((isRooted || isUncOrRooted) && File.Exists(normalizedRelative))
                {
                    using var rooted = Image.FromFile(normalizedRelative);
                    img = (Image)rooted.Clone();
                    return img;
                }

                if (candidateDirs.Count == 0)
                {
                    return null;
                }

                // Leading separators are removed because Path.Combine would otherwise discard the
                // candidate directory, so "/img/a.png" is searched as "img/a.png" under each
                // directory in turn.
                string trimmedRelative = normalizedRelative.TrimStart(Path.DirectorySeparatorChar);
                foreach (var candidateDir in candidateDirs)
                {
                    if (string.IsNullOrWhiteSpace(candidateDir))
                    {
                        continue;
                    }

                    try
                    {
                        // GetFullPath resolves any "." and ".." segments before the existence
                        // check, and the first directory holding the file wins.
                        string fullPath = Path.GetFullPath(Path.Combine(candidateDir, trimmedRelative));

                        if (!File.Exists(fullPath))
                        {
                            continue;
                        }

                        using var loaded = Image.FromFile(fullPath);
                        img = (Image)loaded.Clone();
                        return img;
                    }
                    catch (Exception ex)
                    {
                        continue;
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Cuts at the first '?' or '#', so "a.png?v=1#top" becomes "a.png"; blank input gives an
        /// empty string, not null.
        /// </summary>
        private static string RemoveQueryAndFragment(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            int cutIndex = value.IndexOfAny(new[] { '?', '#' });
            return cutIndex < 0 ? value : value.Substring(0, cutIndex);
        }

        /// <summary>
        /// Returns the first non-blank URL from an img node: the plain src first, then the
        /// lazy-loading attributes in the order listed, then srcset.
        /// </summary>
        private static string GetPreferredImageSource(HtmlNode imgNode)
        {
            if (imgNode == null)
            {
                return null;
            }

            // Order sets priority: an existing src always wins over the data-* attributes.
            string[] attributeCandidates = { "src", "data-src", "data-original", "data-lazy-src" };
            foreach (var attrName in attributeCandidates)
            {
                var candidate = imgNode.GetAttributeValue(attrName, null);
                if (!string.IsNullOrWhiteSpace(candidate))
                {
                    return candidate;
                }
            }

            // srcset is used only when none of the attributes above has a value.
            var srcSet = imgNode.GetAttributeValue("srcset", null);
            if (!string.IsNullOrWhiteSpace(srcSet))
            {
                var parts = srcSet.Split(',');
                foreach (var part in parts)
                {
                    var trimmed = part.Trim();
                    if (string.IsNullOrWhiteSpace(trimmed))
                    {
                        continue;
                    }

                    // Each srcset entry is a URL followed by an optional descriptor, so the first
                    // space-separated token is the URL; for "a.png 1x, b.png 2x" the result is
                    // "a.png".
                    var firstToken = trimmed.Split(' ')[0];
                    if (!string.IsNullOrWhiteSpace(firstToken))
                    {
                        return firstToken;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a file name from the source's last path segment. For "images/photo one.jpg?v=2"
        /// the query is cut, "photo one.jpg" already has an extension, and the replacement step
        /// gives "photo_one.jpg".
        /// </summary>
        private static string DeriveEmbeddedImageName(string originalSource, int index)
        {
            string fileName = Path.GetFileName(RemoveQueryAndFragment(originalSource ?? string.Empty));
            if (string.IsNullOrWhiteSpace(fileName))
            {
                // A source with no file name part, such as one ending in a slash or a null source,
                // gets a generated name that uses the index and a fresh GUID, so repeated calls do
                // not reuse a name.
                fileName = $"embedded_{index}_{Guid.NewGuid():N}.png";
            }

            if (!Path.HasExtension(fileName))
            {
                fileName += ".png";
            }

            // The replacement runs after the extension check, so the dot before the extension
            // survives, and every other character outside letters, digits, underscore, dot and
            // hyphen becomes an underscore.
            fileName = Regex.Replace(fileName, "[^A-Za-z0-9_.-]", "_");
            return fileName;
        }
    }
}
