// Stand-in for the SharpKml library (its KML element model, SharpKml.Dom), which no package registry serves here.
// Holds only the elements and members that Selmelia calls; SharpKml.Base.Parser fills them from KML text.
using SharpKml.Base;

namespace SharpKml.Dom
{
    public abstract class Element
    {
    }

    public class Kml : Element
    {
        public Feature? Feature { get; set; }
    }

    public abstract class Feature : Element
    {
        public string? Name { get; set; }
        public Description? Description { get; set; }
        public ExtendedData? ExtendedData { get; set; }
    }

    /// <summary>A feature that holds other features, in document order.</summary>
    public abstract class Container : Feature
    {
        private readonly List<Feature> _features = new();

        public IEnumerable<Feature> Features => _features;

        public void AddFeature(Feature feature) => _features.Add(feature);
    }

    public class Document : Container
    {
    }

    public class Folder : Container
    {
    }

    public class Placemark : Feature
    {
        public Geometry? Geometry { get; set; }
    }

    public class Description : Element
    {
        public string? Text { get; set; }
    }

    public class ExtendedData : Element
    {
        /// <summary>
        /// Entries added through AddData cannot be read back in this stub, which has no getter for
        /// them; SharpKml's ExtendedData lists them through its Data property.
        /// </summary>
        private readonly List<Data> _data = new();

        public void AddData(Data data) => _data.Add(data);
    }

    public class Data : Element
    {
        public string? Name { get; set; }
        public string? Value { get; set; }
    }

    public abstract class Geometry : Element
    {
    }

    public class Point : Geometry
    {
        public Vector? Coordinate { get; set; }
    }

    public class LineString : Geometry
    {
        /// <summary>
        /// SharpKml types this as CoordinateCollection rather than List&lt;Vector&gt;.
        /// </summary>
        public List<Vector> Coordinates { get; } = new();
    }

    public class LinearRing : Geometry
    {
        public List<Vector> Coordinates { get; } = new();
    }

    public class Polygon : Geometry
    {
        public OuterBoundary? OuterBoundary { get; set; }
        public List<InnerBoundary> InnerBoundary { get; } = new();

        public void AddInnerBoundary(InnerBoundary boundary) => InnerBoundary.Add(boundary);
    }

    public class OuterBoundary : Element
    {
        public LinearRing? LinearRing { get; set; }
    }

    public class InnerBoundary : Element
    {
        public LinearRing? LinearRing { get; set; }
    }

    public class MultipleGeometry : Geometry
    {
        private readonly List<Geometry> _geometry = new();

        public IEnumerable<Geometry> Geometry => _geometry;

        public void AddGeometry(Geometry geometry) => _geometry.Add(geometry);
    }
}
