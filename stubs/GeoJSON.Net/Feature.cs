// Stand-in for the GeoJSON.Net library (features), which no package registry serves here.
// Holds only the members that Selmelia calls; GeoJsonConverter reads and writes them as GeoJSON text.
using GeoJSON.Net.Geometry;
using Newtonsoft.Json;

namespace GeoJSON.Net.Feature
{
    [JsonConverter(typeof(GeoJsonConverter))]
    public class Feature
    {
        public Feature(IGeometryObject? geometry, IDictionary<string, object?>? properties = null)
        {
            Geometry = geometry;
            Properties = properties ?? new Dictionary<string, object?>();
        }

        public IGeometryObject? Geometry { get; }
        public IDictionary<string, object?> Properties { get; }
    }

    [JsonConverter(typeof(GeoJsonConverter))]
    public class FeatureCollection
    {
        public List<Feature> Features { get; } = new();
    }
}
