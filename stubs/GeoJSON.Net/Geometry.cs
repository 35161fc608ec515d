// Stand-in for the GeoJSON.Net library (geometry types), which no package registry serves here.
// Holds only the members that Selmelia calls; GeoJsonConverter reads and writes them as GeoJSON text.
using System.Collections.ObjectModel;
using Newtonsoft.Json;

namespace GeoJSON.Net.Geometry
{
    public interface IPosition
    {
        double Latitude { get; }
        double Longitude { get; }
        double? Altitude { get; }
    }

    /// <summary>Takes latitude first; GeoJSON text holds it as [longitude, latitude(, altitude)].</summary>
    public class Position : IPosition
    {
        public Position(double latitude, double longitude, double? altitude = null)
        {
            Latitude = latitude;
            Longitude = longitude;
            Altitude = altitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }
        public double? Altitude { get; }
    }

    [JsonConverter(typeof(GeoJsonConverter))]
    public interface IGeometryObject
    {
    }

    [JsonConverter(typeof(GeoJsonConverter))]
    public class Point : IGeometryObject
    {
        public Point(IPosition coordinates) => Coordinates = coordinates;
        public IPosition Coordinates { get; }
    }

    [JsonConverter(typeof(GeoJsonConverter))]
    public class MultiPoint : IGeometryObject
    {
        public MultiPoint(IEnumerable<Point> points) => Coordinates = points.ToList().AsReadOnly();
        public ReadOnlyCollection<Point> Coordinates { get; }
    }

    [JsonConverter(typeof(GeoJsonConverter))]
    public class LineString : IGeometryObject
    {
        /// <summary>
        /// Any number of positions is accepted here, unlike GeoJSON.Net, whose LineString throws
        /// when given fewer than two.
        /// </summary>
        public LineString(IEnumerable<IPosition> coordinates) => Coordinates = coordinates.ToList().AsReadOnly();
        public ReadOnlyCollection<IPosition> Coordinates { get; }
    }

    [JsonConverter(typeof(GeoJsonConverter))]
    public class MultiLineString : IGeometryObject
    {
        public MultiLineString(IEnumerable<LineString> lines) => Coordinates = lines.ToList().AsReadOnly();
        public ReadOnlyCollection<LineString> Coordinates { get; }
    }

    /// <summary>The first ring is the outer boundary, later rings are holes.</summary>
    [JsonConverter(typeof(GeoJsonConverter))]
    public class Polygon : IGeometryObject
    {
        /// <summary>
        /// Rings are taken as given here, unlike GeoJSON.Net, whose Polygon throws when a ring has
        /// fewer than four positions or its first and last positions differ.
        /// </summary>
        public Polygon(IEnumerable<LineString> rings) => Coordinates = rings.ToList().AsReadOnly();
        public ReadOnlyCollection<LineString> Coordinates { get; }
    }

    [JsonConverter(typeof(GeoJsonConverter))]
    public class MultiPolygon : IGeometryObject
    {
        public MultiPolygon(IEnumerable<Polygon> polygons) => Coordinates = polygons.ToList().AsReadOnly();
        public ReadOnlyCollection<Polygon> Coordinates { get; }
    }

    [JsonConverter(typeof(GeoJsonConverter))]
    public class GeometryCollection : IGeometryObject
    {
        public GeometryCollection(IEnumerable<IGeometryObject> geometries) => Geometries = geometries.ToList().AsReadOnly();
        public ReadOnlyCollection<IGeometryObject> Geometries { get; }
    }
}
