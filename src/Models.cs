/*
 * Models a print job made of labelled pieces placed on a grid of sheets, checks its limits, and
 * stores it as a zip archive. Save validates the job and writes it through Atomic: a JSON entry
 * plus one uncompressed entry per distinct image key. Open reads and validates the JSON first,
 * then loads only the images the pieces reference, enforcing count, size and pixel budgets.
 * Columns and Rows come from the largest piece extent divided by the tile, which is the sheet
 * minus twice the margin.
 */
using System; using System.Collections.Generic; using System.Windows; using System.IO; using System.IO.Compression; using System.Linq; using System.Web.Script.Serialization;
namespace Galvebex { public sealed class Piece { public string Label { get; set; } public string Asset { get; set; } public double X { get; set; } public double Y { get; set; } public double Width { get; set; } public double Height { get; set; } public int QuarterTurns { get; set; } public bool Dark { get; set; }
/// <summary>
/// MemberwiseClone gives a shallow copy; every member is a value type or a string, so the copy
/// shares nothing mutable.
/// </summary>
public Piece Copy() { return (Piece)MemberwiseClone(); }}
 public sealed class Job { public int Version { get; set; } public string Name { get; set; } public string Paper { get; set; } public string Printer { get; set; } public bool MobileSheet { get; set; } public List<Piece> Pieces { get; set; } public Job() { Version = 1; Name = "Mi pedido"; Paper = "A4"; Pieces = new List<Piece>(); } public static Job Example() { var j=new Job{Name="Tazas de primavera"}; j.Pieces.Add(new Piece{Label="Lucía",Width=200,Height=90,X=0,Y=0});j.Pieces.Add(new Piece{Label="María",Width=200,Height=90,X=0,Y=95,Dark=true});return j; }
/// <summary>
/// Returns 215.9 by 279.4 only for "Carta"; any other paper value falls back to 210 by 297.
/// </summary>
public Size Sheet { get { return Paper=="Carta"? new Size(215.9,279.4): new Size(210,297); } }
public int Margin { get { return MobileSheet ? 0 : 5; } }
public double TileWidth { get { return Sheet.Width - 2 * Margin; } } public double TileHeight { get { return Sheet.Height - 2 * Margin; } }
/// <summary>
/// Worked example with the sample job on A4: tiles are 200 by 287, the far edges are 200 and 185,
/// so one column and one row.
/// </summary>
public int Columns { get { return Count(Pieces.Select(p => p.X + p.Width), TileWidth); } } public int Rows { get { return Count(Pieces.Select(p => p.Y + p.Height), TileHeight); } }
/// <summary>
/// An empty list yields 0, and Max keeps the result at 1. The tiny subtraction keeps an edge
/// sitting exactly on a boundary, or just past it by rounding error such as 200.0000000001, at one
/// tile.
/// </summary>
private static int Count(IEnumerable<double> extents, double capacity) { return Math.Max(1, (int)Math.Ceiling((extents.DefaultIfEmpty(0).Max() - .000001) / capacity)); }
/// <summary>
/// Pieces are checked before Columns and Rows, so those getters only run once every piece is
/// non-null and in range.
/// </summary>
public void Validate() { if (Version != 1 || Pieces == null || Pieces.Count > 150 || (Paper != "A4" && Paper != "Carta")) throw new InvalidDataException("Formato de pedido no compatible."); foreach (var p in Pieces) if (p == null || p.Label == null || p.Label.Length > 180 || p.QuarterTurns < 0 || p.QuarterTurns > 3 || !Within(p.Width,2,1500) || !Within(p.Height,2,1500) || !Within(p.X,0,20000) || !Within(p.Y,0,20000)) throw new InvalidDataException("Revisa las medidas de los diseños."); if (Columns * Rows > 64) throw new InvalidDataException("El pedido supera las 64 hojas."); }
private static bool Within(double n,double min,double max) { return n >= min && n <= max; }}
public sealed class Art { public byte[] Bytes; public System.Windows.Media.Imaging.BitmapSource Image;
/// <summary>
/// Only the first frame is used. Its pixels are copied into a frozen bitmap before the stream is
/// disposed.
/// </summary>
public static Art Load(byte[] bytes) { if (bytes.Length > 40 * 1024 * 1024) throw new InvalidDataException("La imagen supera los 40 MB."); using (var stream = new MemoryStream(bytes, false)) { var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(stream, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.Default); var f = decoder.Frames[0]; if ((long)f.PixelWidth * f.PixelHeight > 32000000L) throw new InvalidDataException("La imagen supera los 32 megapíxeles."); var bitmap=new System.Windows.Media.Imaging.WriteableBitmap(f); bitmap.Freeze(); return new Art { Bytes=bytes, Image=bitmap }; } }}
public static class JobFile { private static readonly JavaScriptSerializer Json=new JavaScriptSerializer();
/// <summary>
/// The temporary file sits beside the target, so Replace or Move stays on one volume. If the write
/// fails, the target is left as it was, and finally removes any leftover temp file.
/// </summary>
public static void Atomic(string path, Action<string> write) { string folder=Path.GetDirectoryName(Path.GetFullPath(path)); string temp=Path.Combine(folder, Guid.NewGuid().ToString("N")+".tmp"); try { write(temp); if (File.Exists(path)) File.Replace(temp,path,null); else File.Move(temp,path); } finally { if(File.Exists(temp))File.Delete(temp); } }
/// <summary>
/// A referenced key missing from assets throws KeyNotFoundException inside the write, so the target
/// file is not touched.
/// </summary>
public static void Save(string path, Job job, Dictionary<string,Art> assets) { job.Validate(); Atomic(path, temp => { using (var zip=ZipFile.Open(temp, ZipArchiveMode.Create)) { using (var w=new StreamWriter(zip.CreateEntry("pedido.json").Open())) w.Write(Json.Serialize(job)); foreach (var key in job.Pieces.Select(p=>p.Asset).Where(k=>k!=null).Distinct()) { using (var s=zip.CreateEntry(key, CompressionLevel.NoCompression).Open()) { var data=assets[key].Bytes; s.Write(data,0,data.Length); } } } }); }

/// <summary>
/// 151 entries allows 150 images plus the JSON entry. Image keys must be 32-digit GUID strings.
/// Declared sizes are capped at 40 MB each and 96 MB in total, and decoded pixels at 48 million
/// across all images. The assets output is only assigned after every check passes.
/// </summary>
public static Job Open(string path, out Dictionary<string,Art> assets) { var images=new Dictionary<string,Art>(); using(var zip=ZipFile.OpenRead(path)) { if (zip.Entries.Count>151) throw new InvalidDataException("Demasiados archivos en el pedido."); var entry=zip.GetEntry("pedido.json"); if(entry==null||entry.Length>200000) throw new InvalidDataException("Falta la ficha del pedido."); Job job; using(var r=new StreamReader(entry.Open())) job=Json.Deserialize<Job>(r.ReadToEnd()); if(job==null) throw new InvalidDataException("Pedido vacío."); job.Validate(); long memory=0, declared=0; foreach(var key in job.Pieces.Select(p=>p.Asset).Where(k=>k!=null).Distinct()) { Guid parsed; if(!Guid.TryParseExact(key,"N",out parsed)) throw new InvalidDataException("Referencia de imagen inválida."); var e=zip.GetEntry(key); if(e==null||e.Length>40*1024*1024||(declared+=e.Length)>96*1024*1024) throw new InvalidDataException("Imagen ausente o demasiado grande."); using(var ms=new MemoryStream()) using(var i=e.Open()) { i.CopyTo(ms); var art=Art.Load(ms.ToArray()); memory += (long)art.Image.PixelWidth * art.Image.PixelHeight; if(memory > 48000000L) throw new InvalidDataException("El pedido supera el límite de memoria de imágenes."); images[key]=art; } } assets=images; return job; }}}}
