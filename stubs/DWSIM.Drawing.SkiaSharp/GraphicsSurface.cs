/*
 * Stand-in for DWSIM's drawing surface, not DWSIM itself: draws each graphic object as a box with
 * its tag below it and each connection as a line, on the SkiaSharp surface it is given.
 */
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
using DWSIM.Drawing.SkiaSharp.GraphicObjects;

namespace DWSIM.Drawing.SkiaSharp
{
    /// <summary>
    /// Draws every connector line first and then each object's outline and tag over it, after
    /// scaling by Zoom and shifting by Origin. Each line is rerouted on every call and drawn once,
    /// even when two ports share it.
    /// </summary>
    public class GraphicsSurface
    {
        private readonly List<GraphicObject> objects;
        public float Zoom { get; set; } = 1;
        public SKPoint Origin { get; set; }
        /// <summary>Kept as set; the stand-in draws no grid.</summary>
        public bool ShowGrid { get; set; } = true;

        public GraphicsSurface(IEnumerable<GraphicObject> objects) { this.objects = objects.ToList(); }

        public void UpdateSurface(SKSurface surface)
        {
            SKCanvas canvas = surface.Canvas;
            canvas.Save();
            canvas.Scale(Zoom);
            canvas.Translate(Origin.X, Origin.Y);
            using (SKPaint line = new SKPaint { Color = SKColors.SteelBlue, Style = SKPaintStyle.Stroke, StrokeWidth = 2, IsAntialias = true })
            using (SKPaint box = new SKPaint { Color = SKColors.DimGray, Style = SKPaintStyle.Stroke, StrokeWidth = 2, IsAntialias = true })
            using (SKPaint text = new SKPaint { Color = SKColors.Black, IsAntialias = true, TextAlign = SKTextAlign.Center })
            {
                HashSet<ConnectorLine> drawn = new HashSet<ConnectorLine>();
                foreach (GraphicObject go in objects)
                    foreach (ConnectionPoint port in go.OutputConnectors.Concat(new[] { go.EnergyConnector }))
                    {
                        if (port == null || !port.IsAttached || !drawn.Add(port.AttachedConnector)) continue;
                        port.AttachedConnector.SetupPositioning();
                        List<Point> points = port.AttachedConnector.PointList;
                        for (int i = 1; i < points.Count; i++)
                            canvas.DrawLine((float)points[i - 1].X, (float)points[i - 1].Y, (float)points[i].X, (float)points[i].Y, line);
                    }
                foreach (GraphicObject go in objects)
                {
                    canvas.DrawRect((float)go.X, (float)go.Y, go.Width, go.Height, box);
                    text.TextSize = (float)go.FontSize;
                    canvas.DrawText(go.Tag, (float)(go.X + go.Width / 2.0), (float)(go.Y + go.Height + go.FontSize * 1.4), text);
                }
            }
            canvas.Restore();
        }
    }
}
