/*
 * Fills a closed polygon on a MAUI canvas: Draw joins the Points in order with straight lines,
 * closes the path back to the first point, and fills it with FillColor.
 */
using Microsoft.Maui.Graphics;

namespace SolreTor.Pages
{
    public class AreaDrawable : IDrawable
    {
        public Microsoft.Maui.Graphics.Point[] Points { get; set; }
        public Color FillColor { get; set; }

        public void Draw(Microsoft.Maui.Graphics.ICanvas canvas, RectF dirtyRect)
        {
            // Fewer than three points cannot enclose an area, so nothing is drawn.
            if (Points == null || Points.Length < 3)
                return;

            var path = new PathF();
            path.MoveTo((float)Points[0].X, (float)Points[0].Y);

            for (int i = 1; i < Points.Length; i++)
            {
                path.LineTo((float)Points[i].X, (float)Points[i].Y);
            }

            path.Close();
            canvas.FillColor = FillColor;
            canvas.FillPath(path);
        }
    }
}
