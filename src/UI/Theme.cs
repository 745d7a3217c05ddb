using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GalviNix.Legacy.UI
{
    /// <summary>Couleurs, police et styles communs des écrans (orange chaud sur fond crème).</summary>
    public static class Theme
    {
        public static readonly Color Bg = ColorTranslator.FromHtml("#F7F5F2");
        public static readonly Color Surface = Color.White;
        public static readonly Color Text = ColorTranslator.FromHtml("#1F2937");
        public static readonly Color Muted = ColorTranslator.FromHtml("#6B7280");
        public static readonly Color Primary = ColorTranslator.FromHtml("#EA580C");
        public static readonly Color Danger = ColorTranslator.FromHtml("#DC2626");
        public static readonly Color Border = ColorTranslator.FromHtml("#E5E1DA");
        public static readonly Color Blue = ColorTranslator.FromHtml("#2563EB");
        public static readonly Color Green = ColorTranslator.FromHtml("#16A34A");

        public static Font UI(float size = 10f, FontStyle style = FontStyle.Regular)
        {
            return new Font("Segoe UI", size, style);
        }

        /// <summary>Bouton plat : sans bordure, curseur main.</summary>
        public static void Flat(Button b, Color back, Color fore, float size, bool bold)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.BackColor = back;
            b.ForeColor = fore;
            b.Font = UI(size, bold ? FontStyle.Bold : FontStyle.Regular);
            b.Cursor = Cursors.Hand;
        }

        /// <summary>Coins arrondis : la Region suit les redimensionnements.</summary>
        public static void Round(Control c, int radius)
        {
            c.Resize += (s, e) => Clip(c, radius);
            Clip(c, radius);
        }

        static void Clip(Control c, int r)
        {
            if (c.Width <= 0 || c.Height <= 0) return;
            int d = r * 2;
            var path = new GraphicsPath();
            path.AddArc(0, 0, d, d, 180, 90);
            path.AddArc(c.Width - d, 0, d, d, 270, 90);
            path.AddArc(c.Width - d, c.Height - d, d, d, 0, 90);
            path.AddArc(0, c.Height - d, d, d, 90, 90);
            path.CloseFigure();
            c.Region = new Region(path);
        }
    }
}
