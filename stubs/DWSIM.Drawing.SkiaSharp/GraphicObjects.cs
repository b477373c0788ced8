/*
 * Stand-in for DWSIM's drawing assembly, not DWSIM itself: graphic objects with their connectors,
 * the lines that join them, and the two drawing-only graphics that the runner builds for layout
 * groups. Only the members that src/DwsimRunner.cs uses are here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using SkiaSharp;

namespace DWSIM.Drawing.SkiaSharp.GraphicObjects
{
    /// <summary>
    /// The creatable object types, named as the runner names them, plus the drawing-only shapes.
    /// </summary>
    public enum ObjectType
    {
        MaterialStream, EnergyStream, Mixer, Splitter, Heater, Cooler, Pump, Compressor, Expander, Valve,
        Vessel, Tank, HeatExchanger, ShortcutColumn, DistillationColumn, AbsorptionColumn, ReboiledAbsorber,
        RefluxedAbsorber, ComponentSeparator, OT_Recycle, RCT_Conversion, RCT_Equilibrium, GO_Rectangle, GO_HTMLText
    }

    public enum ConType { ConIn, ConOut, ConEn }

    [Serializable]
    public class Point
    {
        public double X { get; set; }
        public double Y { get; set; }
        public Point(double x, double y) { X = x; Y = y; }
    }

    [Serializable]
    public class ConnectionPoint
    {
        public string ConnectorName { get; set; }
        public ConType Type { get; set; }
        public bool IsAttached { get; set; }
        public Point Position { get; set; } = new Point(0, 0);
        public ConnectorLine AttachedConnector { get; set; }
    }

    /// <summary>
    /// A link from an output (or energy) connector of one graphic to an input (or energy)
    /// connector of another; both connectors point at the same line.
    /// </summary>
    [Serializable]
    public class ConnectorLine
    {
        public GraphicObject AttachedFrom { get; set; }
        public GraphicObject AttachedTo { get; set; }
        public int AttachedFromConnectorIndex { get; set; }
        public int AttachedToConnectorIndex { get; set; }
        public bool AttachedFromEnergy { get; set; }
        public bool AttachedToEnergy { get; set; }
        public List<Point> PointList { get; set; } = new List<Point>();

        private static ConnectionPoint Port(GraphicObject go, List<ConnectionPoint> ports, int index, bool energy, string side)
        {
            if (energy)
            {
                if (go.EnergyConnector == null) throw new ArgumentException(go.Tag + " has no energy connector");
                return go.EnergyConnector;
            }
            if (index < 0) index = ports.FindIndex(p => !p.IsAttached);
            if (index < 0 || index >= ports.Count) throw new ArgumentException(go.Tag + " has no free " + side + " connector");
            return ports[index];
        }

        /// <summary>
        /// Joins two graphics; an index of -1 takes the first free connector, and a connector that
        /// is already attached is refused.
        /// </summary>
        public static ConnectorLine Connect(GraphicObject from, int fromIndex, bool fromEnergy, GraphicObject to, int toIndex, bool toEnergy)
        {
            ConnectionPoint source = Port(from, from.OutputConnectors, fromIndex, fromEnergy, "output");
            ConnectionPoint target = Port(to, to.InputConnectors, toIndex, toEnergy, "input");
            if (source.IsAttached || target.IsAttached) throw new ArgumentException("Connector already attached: " + from.Tag + " -> " + to.Tag);
            ConnectorLine line = new ConnectorLine
            {
                AttachedFrom = from, AttachedTo = to, AttachedFromEnergy = fromEnergy, AttachedToEnergy = toEnergy,
                AttachedFromConnectorIndex = fromEnergy ? 0 : from.OutputConnectors.IndexOf(source),
                AttachedToConnectorIndex = toEnergy ? 0 : to.InputConnectors.IndexOf(target)
            };
            source.IsAttached = target.IsAttached = true;
            source.AttachedConnector = target.AttachedConnector = line;
            return line;
        }

        /// <summary>
        /// Routes the line from the source connector to the target connector with one vertical
        /// run halfway across.
        /// </summary>
        public void SetupPositioning()
        {
            Point a = (AttachedFromEnergy ? AttachedFrom.EnergyConnector : AttachedFrom.OutputConnectors[AttachedFromConnectorIndex]).Position;
            Point b = (AttachedToEnergy ? AttachedTo.EnergyConnector : AttachedTo.InputConnectors[AttachedToConnectorIndex]).Position;
            double middle = (a.X + b.X) / 2;
            PointList = new List<Point> { new Point(a.X, a.Y), new Point(middle, a.Y), new Point(middle, b.Y), new Point(b.X, b.Y) };
        }
    }

    [Serializable]
    public class GraphicObject
    {
        public string Name { get; set; } = "";
        public string Tag { get; set; } = "";
        public double X { get; set; }
        public double Y { get; set; }
        public int Width { get; set; } = 40;
        public int Height { get; set; } = 40;
        public double Rotation { get; set; }
        public bool FlippedH { get; set; }
        public bool FlippedV { get; set; }
        public double FontSize { get; set; } = 10;
        public string FontStyle { get; set; } = "Regular";
        public ObjectType ObjectType { get; set; }
        public bool Calculated { get; set; }
        public bool DrawLabel { get; set; } = true;
        public List<ConnectionPoint> InputConnectors { get; } = new List<ConnectionPoint>();
        public List<ConnectionPoint> OutputConnectors { get; } = new List<ConnectionPoint>();
        public ConnectionPoint EnergyConnector { get; set; }

        public GraphicObject() { }

        public GraphicObject(ObjectType type, int inputs, int outputs, bool energy)
        {
            ObjectType = type;
            for (int i = 0; i < inputs; i++) InputConnectors.Add(new ConnectionPoint { ConnectorName = "Inlet" + (i + 1), Type = ConType.ConIn });
            for (int i = 0; i < outputs; i++) OutputConnectors.Add(new ConnectionPoint { ConnectorName = "Outlet" + (i + 1), Type = ConType.ConOut });
            if (energy) EnergyConnector = new ConnectionPoint { ConnectorName = "Energy", Type = ConType.ConEn };
        }

        /// <summary>
        /// Spreads inputs down the left edge and outputs down the right edge (swapped when flipped
        /// horizontally), and puts the energy connector at the middle of the bottom edge.
        /// </summary>
        public void PositionConnectors()
        {
            double left = FlippedH ? X + Width : X, right = FlippedH ? X : X + Width;
            for (int i = 0; i < InputConnectors.Count; i++)
                InputConnectors[i].Position = new Point(left, Y + Height * (i + 1.0) / (InputConnectors.Count + 1));
            for (int i = 0; i < OutputConnectors.Count; i++)
                OutputConnectors[i].Position = new Point(right, Y + Height * (i + 1.0) / (OutputConnectors.Count + 1));
            if (EnergyConnector != null) EnergyConnector.Position = new Point(X + Width / 2.0, Y + Height);
        }

        /// <summary>
        /// One element for each simple public member (numbers, flags, text, enums and colours),
        /// named after the member.
        /// </summary>
        public List<XElement> SaveData()
        {
            return GetType().GetProperties()
                .Where(p => p.PropertyType.IsPrimitive || p.PropertyType.IsEnum || p.PropertyType == typeof(string) || p.PropertyType == typeof(SKColor))
                .Select(p => new XElement(p.Name, p.GetValue(this, null))).ToList();
        }
    }
}

namespace DWSIM.Drawing.SkiaSharp.GraphicObjects.Shapes
{
    public class RectangleGraphic : GraphicObject
    {
        public string Text { get; set; } = "";
        public bool Fill { get; set; }
        public bool GradientMode { get; set; }
        public bool RoundEdges { get; set; }
        public SKColor LineColor { get; set; } = SKColors.Black;
        public float LineWidth { get; set; } = 1;
        public RectangleGraphic() { ObjectType = ObjectType.GO_Rectangle; }
    }
}

namespace DWSIM.Drawing.SkiaSharp.GraphicObjects
{
    public class HTMLTextGraphic : GraphicObject
    {
        public string Text { get; set; } = "";
        public double Size { get; set; } = 14;
        public SKColor Color { get; set; } = SKColors.Black;
        public HTMLTextGraphic() { ObjectType = ObjectType.GO_HTMLText; }
    }
}
