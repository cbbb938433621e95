/*
 * Opens a modal window that lays every sheet of a job out in its grid position, showing how the
 * printed sheets join. Each cell reuses Artwork.Page without guides, scaled and shifted to hide
 * the margin, and carries a 1-based sheet label. A Viewbox fits the whole grid to the window.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace Galvebex
{
    public static class AssemblyGuide
    {
        public static void Show(Window owner, Job job, Dictionary<string, Art> assets)
        {
            var window = new Window
            {
                Title = "Guía de montaje · " + job.Name,
                Owner = owner,
                Width = 710,
                Height = 590,
                MinWidth = 420,
                MinHeight = 350,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = Artwork.Ink("#FAF9F5")
            };
            var root = new DockPanel { Margin = new Thickness(22) };
            var title = new TextBlock { Text = "Guía de montaje", FontSize = 25, FontFamily = new FontFamily("Georgia"), Margin = new Thickness(0, 0, 0, 10) };
            DockPanel.SetDock(title, Dock.Top);
            root.Children.Add(title);
            // The trimming hint appears only when the job has a non-zero margin.
            var help = new TextBlock { Text = "Orden de las hojas vistas por el lado impreso. " + (job.Margin > 0 ? "Recorta el margen de 5 mm por cada lado de la unión. " : "") + "Alinea los bordes a tamaño real. Comprueba el montaje antes de prensar.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) };
            DockPanel.SetDock(help, Dock.Top);
            root.Children.Add(help);
            // The Viewbox rescales everything anyway, so this factor mainly sets how large the
            // fixed-size labels and borders look next to the sheets.
            double scale = 2;
            double tileW = job.TileWidth, tileH = job.TileHeight;
            var canvas = new Canvas { Width = job.Columns * tileW * scale, Height = job.Rows * tileH * scale, Background = Brushes.White };
            for (var row = 0; row < job.Rows; row++)
            {
                for (var column = 0; column < job.Columns; column++)
                {
                    // This is the row-major numbering that Page decodes, so each cell shows the
                    // sheet printed for that position.
                    var page = row * job.Columns + column;
                    var tile = new Canvas { Width = tileW * scale, Height = tileH * scale, ClipToBounds = true };
                    // The image spans the whole sheet and is shifted up and left by the margin.
                    // The tile canvas, clipped to tile size, therefore shows only the tile area.
                    var image = new Image { Source = new DrawingImage(Artwork.Page(job, assets, page, false)), Width = job.Sheet.Width * scale, Height = job.Sheet.Height * scale };
                    Canvas.SetLeft(image, -job.Margin * scale); Canvas.SetTop(image, -job.Margin * scale);
                    tile.Children.Add(image);
                    var border = new Border { Child = tile, BorderBrush = Artwork.Ink("#548E7E"), BorderThickness = new Thickness(.9) };
                    Canvas.SetLeft(border, column * tileW * scale); Canvas.SetTop(border, row * tileH * scale);
                    canvas.Children.Add(border);
                    var label = new Border { Background = Artwork.Ink("#164E41"), CornerRadius = new CornerRadius(3), Padding = new Thickness(7, 2, 7, 3), Child = new TextBlock { Text = "Hoja " + (page + 1), FontSize = 16, Foreground = Brushes.White } };
                    Canvas.SetLeft(label, column * tileW * scale + 4); Canvas.SetTop(label, row * tileH * scale + 4);
                    canvas.Children.Add(label);
                }
            }
            root.Children.Add(new Viewbox { Child = canvas, Stretch = Stretch.Uniform });
            window.Content = root;
            // ShowDialog blocks until the window is closed.
            window.ShowDialog();
        }
    }
}
