// Stand-in for the GeoJSON.Net library (its JSON reading and writing), which no package registry serves here.
// Reads and writes the GeoJSON objects of this stand-in as RFC 7946 text through Newtonsoft.Json.
using GeoJSON.Net.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GeoFeature = GeoJSON.Net.Feature.Feature;
using GeoFeatureCollection = GeoJSON.Net.Feature.FeatureCollection;

namespace GeoJSON.Net
{
    internal sealed class GeoJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) =>
            typeof(IGeometryObject).IsAssignableFrom(objectType) || objectType == typeof(GeoFeature) || objectType == typeof(GeoFeatureCollection);

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer) => ToToken(value, serializer).WriteTo(writer);

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            if (token.Type == JTokenType.Null)
                return null;

            object result = (string?)token["type"] switch
            {
                "FeatureCollection" => ReadFeatureCollection(token, serializer),
                "Feature" => ReadFeature(token, serializer),
                _ => ReadGeometry(token)
            };
            return objectType.IsInstanceOfType(result)
                ? result
                : throw new JsonSerializationException($"GeoJSON type '{token["type"]}' cannot be read as {objectType.Name}.");
        }

        /// <summary>
        /// Only type, geometry or coordinates, and properties are written here; GeoJSON.Net also
        /// writes a feature's id and, when set, the bbox and crs members, which this stub's types
        /// do not have.
        /// </summary>
        private static JToken ToToken(object? value, JsonSerializer serializer) => value switch
        {
            null => JValue.CreateNull(),
            GeoFeatureCollection c => new JObject { ["type"] = "FeatureCollection", ["features"] = new JArray(c.Features.Select(f => ToToken(f, serializer))) },
            GeoFeature f => new JObject
            {
                ["type"] = "Feature",
                ["geometry"] = ToToken(f.Geometry, serializer),
                ["properties"] = f.Properties == null ? JValue.CreateNull() : JObject.FromObject(f.Properties, serializer)
            },
            GeometryCollection g => new JObject { ["type"] = "GeometryCollection", ["geometries"] = new JArray(g.Geometries.Select(x => ToToken(x, serializer))) },
            IGeometryObject g => new JObject { ["type"] = g.GetType().Name, ["coordinates"] = Coordinates(g) },
            _ => throw new JsonSerializationException($"{value.GetType().Name} is not a GeoJSON object.")
        };

        private static JToken Coordinates(IGeometryObject geometry) => geometry switch
        {
            Point p => Position(p.Coordinates),
            MultiPoint m => new JArray(m.Coordinates.Select(p => Position(p.Coordinates))),
            LineString l => Positions(l),
            MultiLineString m => new JArray(m.Coordinates.Select(Positions)),
            Polygon p => new JArray(p.Coordinates.Select(Positions)),
            MultiPolygon m => new JArray(m.Coordinates.Select(p => new JArray(p.Coordinates.Select(Positions)))),
            _ => throw new JsonSerializationException($"{geometry.GetType().Name} has no coordinates.")
        };

        private static JArray Positions(LineString line) => new(line.Coordinates.Select(Position));

        // GeoJSON order is longitude, latitude, then the altitude when there is one.
        private static JArray Position(IPosition position) => position.Altitude.HasValue
            ? new JArray(position.Longitude, position.Latitude, position.Altitude.Value)
            : new JArray(position.Longitude, position.Latitude);

        private static GeoFeatureCollection ReadFeatureCollection(JToken token, JsonSerializer serializer)
        {
            var collection = new GeoFeatureCollection();
            foreach (var feature in token["features"] ?? new JArray())
                collection.Features.Add(ReadFeature(feature, serializer));
            return collection;
        }

        private static GeoFeature ReadFeature(JToken token, JsonSerializer serializer)
        {
            var geometry = token["geometry"] is { Type: not JTokenType.Null } g ? ReadGeometry(g) : null;
            var properties = token["properties"] is JObject p ? p.ToObject<Dictionary<string, object?>>(serializer) : null;
            return new GeoFeature(geometry, properties);
        }

        private static IGeometryObject ReadGeometry(JToken token)
        {
            var c = token["coordinates"];
            return (string?)token["type"] switch
            {
                "Point" => new Point(ReadPosition(c!)),
                "MultiPoint" => new MultiPoint(c!.Select(p => new Point(ReadPosition(p)))),
                "LineString" => ReadLine(c!),
                "MultiLineString" => new MultiLineString(c!.Select(ReadLine)),
                "Polygon" => new Polygon(c!.Select(ReadLine)),
                "MultiPolygon" => new MultiPolygon(c!.Select(p => new Polygon(p.Select(ReadLine)))),
                "GeometryCollection" => new GeometryCollection((token["geometries"] ?? new JArray()).Select(ReadGeometry)),
                var type => throw new JsonSerializationException($"Unknown GeoJSON type '{type}'.")
            };
        }

        private static LineString ReadLine(JToken positions) => new(positions.Select(ReadPosition));

        private static IPosition ReadPosition(JToken position)
        {
            var values = position.Select(v => v.Value<double>()).ToList();
            if (values.Count < 2)
                throw new JsonSerializationException("A GeoJSON position needs a longitude and a latitude.");
            return new Position(values[1], values[0], values.Count > 2 ? values[2] : null);
        }
    }
}
