/*
 * Turns a validated job into output: a PDF built by hand with one full-page JPEG image per sheet,
 * a print run through the system print dialog, or artwork rendered from a page of an existing PDF.
 * Artwork.Raster renders every sheet at 300 pixels per inch, and Jpeg encodes it for both the PDF
 * and the printer. Print rechecks the printer and paper chosen in the dialog, then hands off to
 * Send. Send refuses any sheet whose ink would fall outside the driver's printable area before
 * anything is printed. WinRT asynchronous calls are awaited by polling their status.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;
using Brushes = System.Windows.Media.Brushes;
using Point = System.Windows.Point;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Windows.Size;

namespace Galvebex {
  public static class Output {
    /// <summary>
    /// Encodes at quality 98 and returns the whole encoded stream as a new byte array.
    /// </summary>
    static byte[] Jpeg(BitmapSource bitmap) { using (var stream = new MemoryStream()) { var encoder = new JpegBitmapEncoder { QualityLevel = 98 }; encoder.Frames.Add(BitmapFrame.Create(bitmap)); encoder.Save(stream); return stream.ToArray(); } }

    public static void Pdf(string path, Job job, Dictionary<string, Art> art) {
      job.Validate();
      // The PDF is written to the temporary path that JobFile.Atomic supplies.
      JobFile.Atomic(path, temp => {
        using (var f=File.Create(temp)) {
          // Slot 0 stands for the free object 0, so offsets[n] is the byte position of object n.
          // Objects must therefore be opened in ascending id order, as the loops do, or the xref
          // table would point at the wrong objects.
          var offsets=new List<long>{0};
          Action<string> put=value=>{var b=System.Text.Encoding.ASCII.GetBytes(value);f.Write(b,0,b.Length);};
          Action<int> open=id=>{offsets.Add(f.Position);put(id+" 0 obj\n");};
          // Sheet millimetres are converted to PDF points at 72 per inch, so a width of 210 mm
          // gives 595.2756. The invariant culture keeps a decimal comma out of the file.
          var width=(job.Sheet.Width*72/25.4).ToString("0.####",System.Globalization.CultureInfo.InvariantCulture); var height=(job.Sheet.Height*72/25.4).ToString("0.####",System.Globalization.CultureInfo.InvariantCulture); int pages=job.Columns*job.Rows; put("%PDF-1.4\n"); open(1); put("<< /Type /Catalog /Pages 2 0 R >>\nendobj\n"); open(2); put("<< /Type /Pages /Count "+pages+" /Kids ["+string.Join(" ",Enumerable.Range(0,pages).Select(p=>(3+p*3)+" 0 R"))+"] >>\nendobj\n");
          // Sheet i uses three consecutive objects: page 3+3i, its image 3+3i+1 and its content
          // stream 3+3i+2, matching the Kids list. The content matrix stretches the unit-square
          // image over the whole media box. content.Length is a valid byte count because the text
          // is ASCII.
          for(int i=0;i<pages;i++){int pageId=3+i*3;open(pageId);put("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 "+width+" "+height+"] /Resources << /XObject << /Art "+(pageId+1)+" 0 R >> >> /Contents "+(pageId+2)+" 0 R >>\nendobj\n");var image=Artwork.Raster(job,art,i,300);var jpeg=Jpeg(image);open(pageId+1);put("<< /Type /XObject /Subtype /Image /Width "+image.PixelWidth+" /Height "+image.PixelHeight+" /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length "+jpeg.Length+" >>\nstream\n");f.Write(jpeg,0,jpeg.Length);put("\nendstream\nendobj\n");string content="q "+width+" 0 0 "+height+" 0 0 cm /Art Do Q\n";open(pageId+2);put("<< /Length "+content.Length+" >>\nstream\n"+content+"endstream\nendobj\n");}
          // The xref lists offsets.Count entries, object 0 first as the free entry, each offset
          // padded to ten digits; startxref points back at the xref keyword.
          long start=f.Position; put("xref\n0 "+offsets.Count+"\n0000000000 65535 f \n"); foreach(var offset in offsets.Skip(1))put(offset.ToString("0000000000")+" 00000 n \n"); put("trailer\n<< /Size "+offsets.Count+" /Root 1 0 R >>\nstartxref\n"+start+"\n%%EOF\n");
        }
      });
    }
    public static async Task<PdfDocument> LoadPdf(string path) { var file = await ReadAsync(StorageFile.GetFileFromPathAsync(path)); return await ReadAsync(PdfDocument.LoadFromFileAsync(file)); }
    public static async Task<Art> PdfPage(PdfDocument doc, uint page) {
      // Scale is 3.125 pixels per page unit unless the longer side would pass 4000 pixels. A 612
      // by 792 page becomes 1913 by 2475, while a longer side of 2000 caps the scale at 2. Each
      // side is at least one pixel.
      using (var current=doc.GetPage(page)) using (var stream=new InMemoryRandomAccessStream()) { double px=3.125,max=4000; double scale=Math.Min(px,max/Math.Max(current.Size.Width,current.Size.Height)); int w=Math.Max(1,(int)Math.Round(current.Size.Width*scale)), h=Math.Max(1,(int)Math.Round(current.Size.Height*scale));
        var render=current.RenderToStreamAsync(stream,new PdfPageRenderOptions { DestinationWidth=(uint)w, DestinationHeight=(uint)h });
        // GetResults rethrows a failed render, and the operation is closed either way.
        try { while (render.Status==global::Windows.Foundation.AsyncStatus.Started) await Task.Delay(15); render.GetResults(); } finally { render.Close(); }
        // The checked cast throws on a stream too large for uint, and a short read raises
        // IOException. If the decoded image is not exactly w by h, it is rescaled and re-encoded
        // as PNG, so the returned Art has the requested pixel size.
        using (var input=stream.GetInputStreamAt(0)) using (var reader=new DataReader(input)) { uint size=checked((uint)stream.Size); var load=reader.LoadAsync(size); while (load.Status==global::Windows.Foundation.AsyncStatus.Started) await Task.Delay(15); if (load.GetResults()!=size) throw new IOException("No se pudo leer la página del PDF."); var png=new byte[(int)size]; reader.ReadBytes(png); var art=Art.Load(png); if (art.Image.PixelWidth==w&&art.Image.PixelHeight==h) return art; var bitmap=new TransformedBitmap(art.Image,new ScaleTransform((double)w/art.Image.PixelWidth,(double)h/art.Image.PixelHeight)); var encoder=new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap)); using(var ms=new MemoryStream()){ encoder.Save(ms); return Art.Load(ms.ToArray()); } }
      }
    }

    /// <summary>
    /// Lets the WinForms dialog be owned by a raw window handle.
    /// </summary>
    sealed class Owner : System.Windows.Forms.IWin32Window { public IntPtr Handle { get; private set; } public Owner(IntPtr handle) { Handle=handle; } }
    public static bool Print(Job job, Dictionary<string, Art> art, IntPtr owner) {
      job.Validate();
      using (var document=new PrintDocument()) using (var dialog=new System.Windows.Forms.PrintDialog()) {
        document.DocumentName="Galvebex · "+job.Name; document.PrinterSettings.PrinterName=job.Printer;
        if (!document.PrinterSettings.IsValid) throw new InvalidOperationException("La impresora ya no está disponible. Actualiza la lista.");
        // Any paper name other than A4 is treated as Letter, and the driver must list a size of
        // that kind.
        PaperKind kind=job.Paper=="A4"?PaperKind.A4:PaperKind.Letter;
        var paper=document.PrinterSettings.PaperSizes.Cast<PaperSize>().FirstOrDefault(p=>p.Kind==kind);
        if (paper==null) throw new InvalidOperationException("El controlador no ofrece el papel "+job.Paper+".");
        document.DefaultPageSettings.PaperSize=paper; document.DefaultPageSettings.Margins=new Margins(0,0,0,0); document.DefaultPageSettings.Landscape=false;
        // StandardPrintController prints without a progress window. Page ranges and selection are
        // disabled so every sheet is printed.
        document.PrintController=new StandardPrintController(); dialog.UseEXDialog=true; dialog.Document=document; dialog.AllowSomePages=false; dialog.AllowSelection=false;
        if (dialog.ShowDialog(new Owner(owner))!=System.Windows.Forms.DialogResult.OK) return false;
        // The dialog can change printer, orientation or paper, so these are rechecked. PaperSize
        // is in hundredths of an inch and times 0.254 gives millimetres: 827 gives 210.06 mm,
        // within the 1 mm tolerance of 210.
        if (document.PrinterSettings.PrinterName!=job.Printer || document.DefaultPageSettings.Landscape || Math.Abs(document.DefaultPageSettings.PaperSize.Width*0.254-job.Sheet.Width)>1 || Math.Abs(document.DefaultPageSettings.PaperSize.Height*0.254-job.Sheet.Height)>1) throw new InvalidOperationException("El destino o el papel cambió. Selecciónalo en la mesa y vuelve a revisar las hojas.");
        Send(document, job, art); return true;
      }
    }
    public static void Send(PrintDocument doc, Job job, Dictionary<string, Art> art) {
      job.Validate();
      RectangleF printable=doc.DefaultPageSettings.PrintableArea;
      // Sheets run row by row: with 3 columns, sheet 4 is column 1 of row 1, so its tile starts
      // one tile width across and one tile height down.
      for (int i=0;i<job.Rows*job.Columns;i++){double x=(i%job.Columns)*job.TileWidth,y=(i/job.Columns)*job.TileHeight;var tile=new Rect(x,y,job.TileWidth,job.TileHeight);
        // Each piece is clipped to the tile and moved into sheet coordinates, offset by the job
        // margin.
        foreach(var piece in job.Pieces){var r=Rect.Intersect(tile,new Rect(piece.X,piece.Y,piece.Width,piece.Height));if(r.IsEmpty||r.Width<=0||r.Height<=0)continue;double left=r.X-x+job.Margin,top=r.Y-y+job.Margin;
          // PrintableArea is in hundredths of an inch, with 0.25 mm of slack allowed. When a piece
          // crosses it, the whole rendered sheet is inspected once. No ink outside ends the checks
          // for this sheet, and any ink aborts before printing.
          if (left+0.25<printable.Left*0.254 || top+0.25<printable.Top*0.254 || left+r.Width-0.25>printable.Right*0.254 || top+r.Height-0.25>printable.Bottom*0.254) { if (!HasInkOutside(Artwork.Raster(job,art,i,300),printable)) break; throw new InvalidOperationException("Hoja "+(i+1)+": el diseño invade el margen físico del controlador. Ajusta su posición o tamaño.");}}
      }
      // The page counter is shared across PrintPage calls and picks the sheet to render. Drawing
      // starts at the hard margin, so shifting back by it puts the image at the paper's physical
      // edge, drawn at full sheet size in millimetres.
      int page=0; doc.PrintPage+=(s,e)=>{using(var stream=new MemoryStream(Jpeg(Artwork.Raster(job,art,page,300)))) using(var image=System.Drawing.Image.FromStream(stream)){var g=e.Graphics;g.PageUnit=GraphicsUnit.Millimeter;g.TranslateTransform(-e.PageSettings.HardMarginX*0.254f,-e.PageSettings.HardMarginY*0.254f);g.DrawImage(image,new RectangleF(0,0,(float)job.Sheet.Width,(float)job.Sheet.Height));} e.HasMorePages=++page<job.Rows*job.Columns;};
      doc.Print();
    }
    /// <summary>
    /// Reports whether any pixel outside the printable area is darker than near-white.
    /// </summary>
    static bool HasInkOutside(BitmapSource image, RectangleF printable) {
        // Hundredths of an inch times 3 gives pixels at 300 per inch, clamped to the image. Rows
        // are read as 4 bytes per pixel.
        int left=(int)Math.Max(0,Math.Floor(printable.Left*3f)),top=(int)Math.Max(0,Math.Floor(printable.Top*3f)),right=(int)Math.Min(image.PixelWidth,Math.Ceiling(printable.Right*3f)),bottom=(int)Math.Min(image.PixelHeight,Math.Ceiling(printable.Bottom*3f));var row=new byte[image.PixelWidth*4];
      // On printable rows, reaching the left edge jumps x to right-1, so the loop resumes at right
      // and skips the interior. A pixel counts as ink when any of its first three bytes is below
      // 254.
      for(int y=0;y<image.PixelHeight;y++){ image.CopyPixels(new Int32Rect(0,y,image.PixelWidth,1),row,row.Length,0); for(int x=0;x<image.PixelWidth;x++){ if(y>=top&&y<bottom&&x==left){ x=Math.Max(x,right-1); continue; } int i=x*4; if(row[i]<254||row[i+1]<254||row[i+2]<254)return true; } }
      return false;
    }

    /// <summary>
    /// Polls every 15 ms until the operation leaves Started. GetResults then returns the value or
    /// throws if it did not complete, and the operation is always closed.
    /// </summary>
    static async Task<T> ReadAsync<T>(global::Windows.Foundation.IAsyncOperation<T> operation) {
      try { while (operation.Status==global::Windows.Foundation.AsyncStatus.Started) await Task.Delay(15); return operation.GetResults(); }
      finally { operation.Close(); }
    }
  }
}
