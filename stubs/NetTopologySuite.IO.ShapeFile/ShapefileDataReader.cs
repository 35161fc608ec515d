// Stand-in for the NetTopologySuite.IO.ShapeFile reader, which no package registry serves here.
// Holds only the members that Selmelia calls and hands the reading on to the served
// NetTopologySuite.IO.Esri.Shapefile package. As in the library it stands in for, the record's
// column 0 is the geometry and the dBASE fields follow from column 1; DbaseHeader lists the dBASE fields only.
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Esri;
using NetTopologySuite.IO.Esri.Shapefiles.Readers;

namespace NetTopologySuite.IO
{
    public sealed class ShapefileDataReader : IDisposable
    {
        private readonly ShapefileReader _reader;
        private bool _hasRecord;

        /// <param name="filename">The shapefile to read (its .shp and .dbf beside each other).</param>
        public ShapefileDataReader(string filename, GeometryFactory geometryFactory)
        {
            if (string.IsNullOrEmpty(filename)) throw new ArgumentNullException(nameof(filename));
            if (geometryFactory == null) throw new ArgumentNullException(nameof(geometryFactory));

            _reader = Shapefile.OpenRead(Path.ChangeExtension(filename, "shp"),
                new ShapefileReaderOptions { Factory = geometryFactory });
            DbaseHeader = new DbaseFileHeader(
                Enumerable.Range(0, _reader.Fields.Count)
                    .Select(i => new DbaseFieldDescriptor(_reader.Fields[i].Name))
                    .ToArray());
        }

        public DbaseFileHeader DbaseHeader { get; }

        public Geometry? Geometry => _hasRecord ? _reader.Geometry : null;

        public bool Read() => _hasRecord = _reader.Read();

        /// <summary>Column 0 is the geometry; column i (from 1) is dBASE field i - 1.</summary>
        public object? GetValue(int i) => i == 0 ? Geometry : _reader.Fields[i - 1].Value;

        public void Dispose() => _reader.Dispose();
    }

    public sealed class DbaseFileHeader
    {
        internal DbaseFileHeader(DbaseFieldDescriptor[] fields) => Fields = fields;

        public DbaseFieldDescriptor[] Fields { get; }

        public int NumFields => Fields.Length;
    }

    public sealed class DbaseFieldDescriptor
    {
        internal DbaseFieldDescriptor(string name) => Name = name;

        public string Name { get; }
    }
}
