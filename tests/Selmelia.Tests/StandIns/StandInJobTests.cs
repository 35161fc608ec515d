/*
 * Runs the CLI on small geographic and spreadsheet files in a sandbox and parses what it writes,
 * checking that the data survives the conversion rather than only that a file appears. Each test
 * builds its input as literal text or with NetTopologySuite or ClosedXML, converts it through the
 * Convert helper, and reads the result with LINQ to XML, Newtonsoft.Json or ClosedXML.
 */
using System.Xml.Linq;
using ClosedXML.Excel;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Esri;
using Newtonsoft.Json.Linq;
using Selmelia.Tests.Cli;

namespace Selmelia.Tests.StandIns;

/// <summary>
/// The jobs that rest on a stand-in in stubs/ (GeoJSON.Net, SharpKml, the shapefile reader,
/// ExcelDataReader's AsDataSet), each as the CLI runs it, its output read back.
/// </summary>
public class StandInJobTests
{
    /// <summary>
    /// Placemark, name and coordinate elements are looked up in this namespace, so output in any
    /// other namespace would match nothing.
    /// </summary>
    private static readonly XNamespace Kml = "http://www.opengis.net/kml/2.2";

    private static string Convert(CliSandbox sandbox, string input, string format)
    {
        var (code, stdout, stderr) = sandbox.Run("convert", "--input", input, "--output-format", format);
        Assert.True(code == 0, stdout + stderr);
        // The tests expect the CLI to write beside the input with only the extension changed, for
        // example places.geojson becoming places.kml in the sandbox.
        return Path.ChangeExtension(input, format);
    }

    [Fact]
    public void GeoJsonToKmlKeepsNamesAndCoordinates()
    {
        using var sandbox = new CliSandbox();
        var input = sandbox.WriteText("places.geojson", """
            {"type":"FeatureCollection","features":[
              {"type":"Feature","geometry":{"type":"Point","coordinates":[13.4,52.5]},"properties":{"name":"Berlin"}},
              {"type":"Feature","geometry":{"type":"LineString","coordinates":[[0,0],[1.5,2]]},"properties":{"name":"Road"}}]}
            """);

        var kml = XDocument.Load(Convert(sandbox, input, "kml"));

        var placemarks = kml.Descendants(Kml + "Placemark").ToList();
        Assert.Equal(new[] { "Berlin", "Road" }, placemarks.Select(p => (string?)p.Element(Kml + "name")));
        // StartsWith allows an altitude after longitude and latitude, which keep their GeoJSON
        // order.
        Assert.StartsWith("13.4,52.5", placemarks[0].Element(Kml + "Point")!.Element(Kml + "coordinates")!.Value.Trim());
        // The pattern accepts the two line points, separated by one space, with or without a
        // trailing ,0 altitude.
        Assert.Matches(@"^0,0(,0)? 1\.5,2(,0)?$", placemarks[1].Element(Kml + "LineString")!.Element(Kml + "coordinates")!.Value.Trim());
    }

    [Fact]
    public void KmlToGeoJsonReadsPlacemarksInFolders()
    {
        using var sandbox = new CliSandbox();
        // Both placemarks sit in a Folder inside Document, so the reader must look below the top
        // level to find them.
        var input = sandbox.WriteText("trip.kml", """
            <?xml version="1.0" encoding="UTF-8"?>
            <kml xmlns="http://www.opengis.net/kml/2.2"><Document><name>Trip</name><Folder>
              <Placemark><name>Start</name><Point><coordinates>-0.12,51.5,0</coordinates></Point></Placemark>
              <Placemark><name>Field</name><Polygon><outerBoundaryIs><LinearRing><coordinates>0,0 1,0 1,1 0,0</coordinates></LinearRing></outerBoundaryIs></Polygon></Placemark>
            </Folder></Document></kml>
            """);

        var features = (JArray)JObject.Parse(File.ReadAllText(Convert(sandbox, input, "geojson")))["features"]!;

        Assert.Equal(2, features.Count);
        Assert.Equal("Start", (string?)features[0]["properties"]!["name"]);
        Assert.Equal("Point", (string?)features[0]["geometry"]!["type"]);
        // Only the first two numbers are compared, since the KML point carries a 0 altitude that
        // the output may keep.
        Assert.Equal(new[] { -0.12, 51.5 }, features[0]["geometry"]!["coordinates"]!.Take(2).Select(c => (double)c));
        Assert.Equal("Polygon", (string?)features[1]["geometry"]!["type"]);
        // The outer ring has four positions, its first repeated at the end, so every point must be
        // carried over.
        Assert.Equal(4, features[1]["geometry"]!["coordinates"]![0]!.Count());
    }

    [Fact]
    public void ShapefileToGeoJsonKeepsGeometryAndDbaseFields()
    {
        using var sandbox = new CliSandbox();
        var input = sandbox.PathOf("cities.shp");
        // WriteAllFeatures writes the geometry and a dBASE table holding the CITY and POP fields
        // beside cities.shp.
        Shapefile.WriteAllFeatures(new[]
        {
            new Feature(new Point(2.35, 48.86), new AttributesTable { { "CITY", "Paris" }, { "POP", 2100000 } }),
            new Feature(new Point(12.5, 41.9), new AttributesTable { { "CITY", "Rome" }, { "POP", 2800000 } }),
        }, input);

        var features = (JArray)JObject.Parse(File.ReadAllText(Convert(sandbox, input, "geojson")))["features"]!;

        Assert.Equal(2, features.Count);
        Assert.Equal("Rome", (string?)features[1]["properties"]!["CITY"]);
        // POP is read back as a whole number, so the field must come through as numeric, not text.
        Assert.Equal(2800000, (long)features[1]["properties"]!["POP"]!);
        Assert.Equal(new[] { 12.5, 41.9 }, features[1]["geometry"]!["coordinates"]!.Take(2).Select(c => (double)c));
    }

    /// <summary>Without LibreOffice, a macro workbook is rewritten through ExcelDataReader's AsDataSet.</summary>
    [Fact]
    public void XlsmToXlsxKeepsSheetsAndCells()
    {
        using var sandbox = new CliSandbox();
        var input = sandbox.PathOf("book.xlsm");
        // The workbook is disposed at the end of this block, so the file is complete and closed
        // before the CLI opens it.
        using (var workbook = new XLWorkbook())
        {
            var sheet = workbook.AddWorksheet("People");
            sheet.Cell(1, 1).Value = "name";
            sheet.Cell(1, 2).Value = "age";
            sheet.Cell(2, 1).Value = "Ada";
            sheet.Cell(2, 2).Value = 36;
            workbook.AddWorksheet("Notes").Cell(1, 1).Value = "kept";
            workbook.SaveAs(input);
        }

        using var back = new XLWorkbook(Convert(sandbox, input, "xlsx"));

        // Both the sheet names and their order must survive the rewrite.
        Assert.Equal(new[] { "People", "Notes" }, back.Worksheets.Select(w => w.Name));
        var people = back.Worksheet("People");
        Assert.Equal("name", people.Cell(1, 1).GetString());
        Assert.Equal("Ada", people.Cell(2, 1).GetString());
        // The age is compared as a double because the cell holds a number, and 36 converts to it
        // exactly.
        Assert.Equal(36, people.Cell(2, 2).GetDouble());
        Assert.Equal("kept", back.Worksheet("Notes").Cell(1, 1).GetString());
    }
}
