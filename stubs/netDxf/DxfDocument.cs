// Stand-in for the netDxf package, which NuGet does not serve here: the members that 001_part's
// Converter calls. It reads the LINE, CIRCLE and ARC entities of an ASCII DXF file.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using netDxf.Entities;

namespace netDxf
{
    public struct Vector2
    {
        public Vector2(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
    }

    public class DrawingEntities
    {
        private readonly List<EntityObject> _all = new List<EntityObject>();
        public IEnumerable<EntityObject> All => _all;
        internal void Add(EntityObject entity) => _all.Add(entity);
    }

    public class DxfDocument
    {
        public DrawingEntities Entities { get; } = new DrawingEntities();

        /// <summary>
        /// Unlike netDxf, which reads ASCII and binary DXF files and many entity types, this stub
        /// reads only ASCII text. It keeps only LINE, CIRCLE and ARC from the ENTITIES section and
        /// only their X and Y codes, and a group code line that is not an integer throws from
        /// int.Parse.
        /// </summary>
        public static DxfDocument Load(string file)
        {
            // An ASCII DXF is a list of pairs: a group code line, then a value line.
            string[] lines = File.ReadAllLines(file);
            var doc = new DxfDocument();
            bool inEntities = false;
            string type = null;
            var codes = new Dictionary<int, double>();
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                int code = int.Parse(lines[i].Trim(), CultureInfo.InvariantCulture);
                string value = lines[i + 1].Trim();
                if (code == 2 && value == "ENTITIES")
                {
                    inEntities = true;
                }
                else if (inEntities && code == 0)
                {
                    doc.AddEntity(type, codes);
                    type = value;
                    codes.Clear();
                    if (value == "ENDSEC") inEntities = false;
                }
                else if (inEntities && (code == 10 || code == 20 || code == 11 || code == 21 || code == 40 || code == 50 || code == 51))
                {
                    codes[code] = double.Parse(value, CultureInfo.InvariantCulture);
                }
            }
            return doc;
        }

        private void AddEntity(string type, Dictionary<int, double> codes)
        {
            double Get(int code) => codes.TryGetValue(code, out double v) ? v : 0;
            var center = new Vector2(Get(10), Get(20));
            if (type == "LINE")
                Entities.Add(new Line { StartPoint = center, EndPoint = new Vector2(Get(11), Get(21)) });
            else if (type == "CIRCLE")
                Entities.Add(new Circle { Center = center, Radius = Get(40) });
            else if (type == "ARC")
                Entities.Add(new Arc { Center = center, Radius = Get(40), StartAngle = Get(50), EndAngle = Get(51) });
        }
    }
}

namespace netDxf.Entities
{
    public abstract class EntityObject { }

    /// <summary>
    /// Points are Vector2 in this stub, where netDxf's Line, Circle and Arc carry Vector3 points
    /// with a Z.
    /// </summary>
    public class Line : EntityObject
    {
        public Vector2 StartPoint { get; set; }
        public Vector2 EndPoint { get; set; }
    }

    public class Circle : EntityObject
    {
        public Vector2 Center { get; set; }
        public double Radius { get; set; }
    }

    public class Arc : EntityObject
    {
        public Vector2 Center { get; set; }
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
    }
}
