// Stand-in for the SharpKml library (SharpKml.Base and SharpKml.Engine), which no package registry serves here.
// Parser reads KML text over System.Xml into the SharpKml.Dom elements that Selmelia reads.
using System.Globalization;
using System.Xml.Linq;
using SharpKml.Dom;

namespace SharpKml.Base
{
    /// <summary>A KML coordinate; KML text holds it as "longitude,latitude[,altitude]".</summary>
    public class Vector
    {
        public Vector(double latitude, double longitude, double? altitude = null)
        {
            Latitude = latitude;
            Longitude = longitude;
            Altitude = altitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }
        public double? Altitude { get; }
    }

    public class Parser
    {
        /// <summary>The element at the root of the last parsed text; null when that root is no KML element read here.</summary>
        public Element? Root { get; private set; }

        /// <summary>
        /// Reads KML from the stream. Elements are matched by local name, so both KML 2.x namespaces and
        /// files without one read alike; elements this stand-in does not model are skipped.
        /// </summary>
        public void Parse(Stream input, bool namespaces)
        {
            var document = XDocument.Load(input);
            Root = document.Root == null ? null : ReadElement(document.Root);
        }

        private static Element? ReadElement(XElement element)
        {
            switch (element.Name.LocalName)
            {
                case "kml":
                    return new Kml { Feature = element.Elements().Select(ReadElement).OfType<Feature>().FirstOrDefault() };
                case "Document":
                    return ReadContainer(element, new Document());
                case "Folder":
                    return ReadContainer(element, new Folder());
                case "Placemark":
                    return ReadFeature(element, new Placemark { Geometry = element.Elements().Select(ReadElement).OfType<Geometry>().FirstOrDefault() });
                default:
                    return ReadGeometry(element);
            }
        }

        private static Geometry? ReadGeometry(XElement element)
        {
            switch (element.Name.LocalName)
            {
                case "Point":
                    return new Point { Coordinate = ReadCoordinates(element).FirstOrDefault() };
                case "LineString":
                    var line = new LineString();
                    line.Coordinates.AddRange(ReadCoordinates(element));
                    return line;
                case "LinearRing":
                    var ring = new LinearRing();
                    ring.Coordinates.AddRange(ReadCoordinates(element));
                    return ring;
                case "Polygon":
                    var polygon = new Polygon();
                    var outer = Child(element, "outerBoundaryIs");
                    if (outer != null)
                        polygon.OuterBoundary = new OuterBoundary { LinearRing = ReadRing(outer) };
                    foreach (var inner in element.Elements().Where(e => e.Name.LocalName == "innerBoundaryIs"))
                        polygon.InnerBoundary.Add(new InnerBoundary { LinearRing = ReadRing(inner) });
                    return polygon;
                case "MultiGeometry":
                    var multiple = new MultipleGeometry();
                    foreach (var child in element.Elements().Select(ReadGeometry).OfType<Geometry>())
                        multiple.AddGeometry(child);
                    return multiple;
                default:
                    return null;
            }
        }

        private static Container ReadContainer(XElement element, Container container)
        {
            foreach (var child in element.Elements().Select(ReadElement).OfType<Feature>())
                container.AddFeature(child);
            return ReadFeature(element, container);
        }

        private static T ReadFeature<T>(XElement element, T feature) where T : Feature
        {
            feature.Name = Child(element, "name")?.Value.Trim();
            var description = Child(element, "description");
            if (description != null)
                feature.Description = new Description { Text = description.Value };
            return feature;
        }

        private static LinearRing? ReadRing(XElement boundary) =>
            Child(boundary, "LinearRing") is { } ring ? (LinearRing?)ReadGeometry(ring) : null;

        private static XElement? Child(XElement element, string localName) =>
            element.Elements().FirstOrDefault(e => e.Name.LocalName == localName);

        // Tuples are separated by whitespace, their values by commas: "lon,lat[,alt] lon,lat[,alt] ...".
        private static IEnumerable<Vector> ReadCoordinates(XElement element)
        {
            var text = Child(element, "coordinates")?.Value ?? string.Empty;
            foreach (var tuple in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = tuple.Split(',');
                if (parts.Length < 2)
                    continue;
                double Value(int i) => double.Parse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture);
                yield return new Vector(Value(1), Value(0), parts.Length > 2 && parts[2].Length > 0 ? Value(2) : null);
            }
        }
    }
}

namespace SharpKml.Engine
{
    public class KmlFile
    {
        private KmlFile(Element root) => Root = root;

        public Element Root { get; }

        /// <summary>Wraps an element tree as a KML file; duplicate ids are not tracked by this stand-in.</summary>
        public static KmlFile Create(Element root, bool duplicates) => new(root);
    }
}
