using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
namespace Galvebex
{
    /// <summary>
    /// La mesa: the job's pieces and sheets, the printers and the phone receiver in one window.
    /// </summary>
    public sealed class MainWindow : Window
    {
        private const string JobFilter = "Pedido (*.galvebex)|*.galvebex", PhoneFilter = "Paquete del móvil (*.dtprint)|*.dtprint", PdfFilter = "PDF (*.pdf)|*.pdf";
        private Job job;
        private Dictionary<string, Art> assets;
        private List<PrinterDestination> destinations = new List<PrinterDestination>();
        private readonly TextBox name = new TextBox { Width = 220, Margin = new Thickness(6, 0, 16, 0) };
        private readonly ComboBox paper = new ComboBox { Width = 90, Margin = new Thickness(6, 0, 0, 0), ItemsSource = new[] { "A4", "Carta" } };
        private readonly DataGrid grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = true, CanUserDeleteRows = true, Height = 240, Margin = new Thickness(0, 12, 0, 12) };
        private readonly ListBox sheets = new ListBox { BorderThickness = new Thickness(0), Background = null };
        private readonly ListBox printers = new ListBox { Height = 170 };
        private readonly TextBlock status = new TextBlock { Foreground = Artwork.Ink("#944635"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        private readonly LocalReceiver receiver;

        public MainWindow()
        {
            Title = "Galvebex · la mesa"; Width = 1200; Height = 780; MinWidth = 800; MinHeight = 520; Background = Artwork.Ink("#FAF9F5");
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galvebex");
            // ForgetAll writes into the folder even before any phone has paired.
            Directory.CreateDirectory(folder);
            // The receiver calls back on a worker thread, so the file is handled on the window's own.
            receiver = new LocalReceiver(folder, path => Dispatcher.BeginInvoke(new Action(() => Received(path))));
            var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 14) };
            void Command(string text, Action action) { var button = new Button { Content = text, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 6) }; button.Click += (s, e) => Run(action); bar.Children.Add(button); }
            Command("Abrir", () => { var path = Ask(new OpenFileDialog(), JobFilter); if (path == null) return; Dictionary<string, Art> opened; ShowJob(JobFile.Open(path, out opened), opened); });
            Command("Guardar", () => { var path = Ask(new SaveFileDialog(), JobFilter); if (path != null) JobFile.Save(path, job, assets); });
            Command("Añadir imagen", () => { var path = Ask(new OpenFileDialog(), "Imágenes (*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff)|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff"); if (path == null) return; Place(Path.GetFileNameWithoutExtension(path), Art.Load(File.ReadAllBytes(path))); ShowJob(job, assets); });
            Command("Importar PDF", ImportPdf);
            Command("Abrir paquete del móvil", () => { var path = Ask(new OpenFileDialog(), PhoneFilter); if (path == null) return; Dictionary<string, Art> read; ShowJob(MobilePackage.Read(path, out read), read); });
            Command("Enviar hoja al móvil", () => { var path = Ask(new SaveFileDialog(), PhoneFilter); if (path != null) MobilePackage.Write(path, job, assets, Math.Max(0, sheets.SelectedIndex)); });
            Command("Exportar PDF", () => { var path = Ask(new SaveFileDialog(), PdfFilter); if (path != null) Output.Pdf(path, job, assets); });
            // The guide draws every sheet without checking the job itself.
            Command("Guía de montaje", () => { job.Validate(); AssemblyGuide.Show(this, job, assets); });
            // A false return means the print dialog was cancelled.
            Command("Imprimir", () => Output.Print(job, assets, new WindowInteropHelper(this).Handle));
            Command("Vincular móvil", () => PhonePairing.Show(this, receiver));
            Command("Olvidar móviles", receiver.ForgetAll);

            void Column(string header, string path) { grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path) }); }
            grid.Columns.Add(new DataGridTextColumn { Header = "Nombre", Binding = new Binding("Label"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            Column("X (mm)", "X"); Column("Y (mm)", "Y"); Column("Ancho (mm)", "Width"); Column("Alto (mm)", "Height"); Column("Giros", "QuarterTurns");
            grid.Columns.Add(new DataGridCheckBoxColumn { Header = "Oscuro", Binding = new Binding("Dark") });
            // A new row is the built-in flower design at its own size.
            grid.InitializingNewItem += (s, e) => { var piece = (Piece)e.NewItem; piece.Label = "Nombre"; piece.Width = 200; piece.Height = 90; };
            // The grid writes a cell after this event, so the sheets are drawn once it has.
            grid.CellEditEnding += (s, e) => Later();
            // Rows added or deleted in the grid; a Reset comes from ShowJob, which draws by itself.
            ((INotifyCollectionChanged)grid.Items).CollectionChanged += (s, e) => { if (e.Action != NotifyCollectionChangedAction.Reset) Later(); };
            name.TextChanged += (s, e) => job.Name = name.Text;
            // ShowJob sets the job's own paper here and draws by itself.
            paper.SelectionChanged += (s, e) => { if (job.Paper == (string)paper.SelectedItem) return; job.Paper = (string)paper.SelectedItem; Refresh(); };
            printers.SelectionChanged += (s, e) => { var row = printers.SelectedItem as ListBoxItem; if (row != null) job.Printer = ((PrinterDestination)row.Tag).Name; };
            ScrollViewer.SetHorizontalScrollBarVisibility(printers, ScrollBarVisibility.Disabled);
            ScrollViewer.SetHorizontalScrollBarVisibility(sheets, ScrollBarVisibility.Disabled);
            sheets.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));

            var update = new Button { Content = "Actualizar", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
            update.Click += (s, e) => Discover();
            var heading = new StackPanel { Orientation = Orientation.Horizontal, Children = { new TextBlock { Text = "Pedido", VerticalAlignment = VerticalAlignment.Center }, name, new TextBlock { Text = "Papel", VerticalAlignment = VerticalAlignment.Center }, paper } };
            var side = new StackPanel { Width = 470, Margin = new Thickness(0, 0, 16, 0), Children = { heading, grid, new TextBlock { Text = "Impresoras", FontSize = 16, Margin = new Thickness(0, 0, 0, 6) }, printers, update } };
            var root = new DockPanel { Margin = new Thickness(16) };
            DockPanel.SetDock(bar, Dock.Top); DockPanel.SetDock(status, Dock.Bottom); DockPanel.SetDock(side, Dock.Left);
            root.Children.Add(bar); root.Children.Add(status); root.Children.Add(side); root.Children.Add(sheets);
            Content = root;
            ShowJob(Job.Example(), new Dictionary<string, Art>());
            // Paired phones can send at once, without a new QR code.
            Loaded += (s, e) => { Run(() => { if (receiver.HasDevices) receiver.Start(); }); Discover(); };
            Closed += (s, e) => receiver.Dispose();
        }

        /// <summary>
        /// Each command first takes the cell being edited, so that it works on what the user sees.
        /// </summary>
        private void Run(Action action)
        {
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            try { action(); }
            catch (Exception e) { Warn(e.Message); }
        }

        private void Warn(string message) { MessageBox.Show(this, message, "Galvebex", MessageBoxButton.OK, MessageBoxImage.Warning); }

        private string Ask(FileDialog dialog, string filter) { dialog.Filter = filter; return dialog.ShowDialog(this) == true ? dialog.FileName : null; }

        private void Later() { Dispatcher.BeginInvoke(new Action(Refresh), DispatcherPriority.Background); }

        private void ShowJob(Job shown, Dictionary<string, Art> images)
        {
            job = shown; assets = images;
            name.Text = job.Name; paper.SelectedItem = job.Paper;
            // Rebinding also shows pieces that were added to the list outside the grid. A view in an
            // edit transaction refuses it, so an edit that cannot be committed is dropped.
            grid.CommitEdit(DataGridEditingUnit.Row, true); grid.CancelEdit(DataGridEditingUnit.Row);
            grid.ItemsSource = null; grid.ItemsSource = job.Pieces;
            ShowPrinters();
            Refresh();
        }

        /// <summary>
        /// The sheets are drawn only for a valid job; otherwise the message stays in the window
        /// and the sheets as they were.
        /// </summary>
        private void Refresh()
        {
            List<DrawingGroup> drawn;
            try { job.Validate(); drawn = Enumerable.Range(0, job.Columns * job.Rows).Select(i => Artwork.Page(job, assets, i, true)).ToList(); }
            catch (Exception e) { status.Text = e.Message; return; }
            status.Text = "";
            var selected = Math.Max(0, sheets.SelectedIndex);
            sheets.Items.Clear();
            for (var i = 0; i < drawn.Count; i++)
                sheets.Items.Add(new StackPanel { Margin = new Thickness(8), Children = { new TextBlock { Text = "Hoja " + (i + 1), Margin = new Thickness(0, 0, 0, 4) }, new Border { BorderBrush = Artwork.Ink("#C0CBC3"), BorderThickness = new Thickness(1), Child = new Image { Source = new DrawingImage(drawn[i]), Height = 260 } } } });
            sheets.SelectedIndex = Math.Min(selected, drawn.Count - 1);
        }

        /// <summary>
        /// Pixels become millimetres at 300 dpi, the resolution of Raster and of the phone package.
        /// </summary>
        private void Place(string label, Art art)
        {
            var key = Guid.NewGuid().ToString("N");
            assets[key] = art;
            job.Pieces.Add(new Piece { Label = label, Asset = key, Width = art.Image.PixelWidth * 25.4 / 300, Height = art.Image.PixelHeight * 25.4 / 300 });
        }

        private async void ImportPdf()
        {
            var path = Ask(new OpenFileDialog(), PdfFilter);
            if (path == null) return;
            try
            {
                var document = await Output.LoadPdf(path);
                // Every page is rendered before any is placed, so a failed page leaves the job as it was.
                var pages = new List<Art>();
                for (uint i = 0; i < document.PageCount; i++) pages.Add(await Output.PdfPage(document, i));
                for (var i = 0; i < pages.Count; i++) Place(Path.GetFileNameWithoutExtension(path) + " · página " + (i + 1), pages[i]);
                ShowJob(job, assets);
            }
            catch (Exception e) { Warn(e.Message); }
        }

        private void ShowPrinters()
        {
            printers.Items.Clear();
            foreach (var destination in destinations)
            {
                var row = new ListBoxItem { Tag = destination, Foreground = Artwork.Ink(destination.Color), Content = new StackPanel { Children = { new TextBlock { Text = destination.Name, FontWeight = FontWeights.SemiBold }, new TextBlock { Text = destination.State + " · " + destination.Detail, TextWrapping = TextWrapping.Wrap } } } };
                printers.Items.Add(row);
                if (destination.Name == job.Printer) printers.SelectedItem = row;
            }
        }

        /// <summary>
        /// WMI and the port probes take seconds, so they run off the window's thread. Printers
        /// shared from a phone are not Windows queues, and a new discovery keeps them.
        /// </summary>
        private async void Discover()
        {
            try
            {
                var names = PrinterSettings.InstalledPrinters.Cast<string>().ToArray();
                destinations = names.Select(n => new PrinterDestination(n)).Concat(destinations.Where(d => !d.Installed)).ToList();
                ShowPrinters();
                var found = await Task.Run(() => PrinterDiscovery.Read(names));
                destinations = found.Concat(destinations.Where(d => !d.Installed)).ToList();
                ShowPrinters();
            }
            catch (Exception e) { Warn(e.Message); }
        }

        private async void Received(string path)
        {
            try
            {
                if (Path.GetExtension(path) == ".dtprint") { Dictionary<string, Art> read; ShowJob(MobilePackage.Read(path, out read), read); return; }
                var share = new JavaScriptSerializer().Deserialize<LocalReceiver.PrinterShare>(File.ReadAllText(path));
                if (destinations.Any(d => d.Host == share.address)) return;
                var shared = new PrinterDestination(string.IsNullOrEmpty(share.displayName) ? share.address : share.displayName) { Installed = false, Host = share.address };
                destinations.Add(shared);
                ShowPrinters();
                // 631 is the IPP port.
                if (await Task.Run(() => PrinterDiscovery.ProbePort(share.address, 631))) shared.Mark("Conectada por red", "Compartida desde el móvil. El puerto IPP respondió.", 0);
                else shared.Mark("Sin respuesta", "Compartida desde el móvil. El puerto IPP no respondió.", 2);
                ShowPrinters();
            }
            catch (Exception e) { Warn(e.Message); }
        }
    }
}
