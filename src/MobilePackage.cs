/*
 * Converts between a JSON mobile package of base64 JPEG slots with placement data and a Job with
 * its art. Read checks the package against fixed limits, decodes each slot image, places it on a
 * 300 dpi sheet measured in pixels, and crops it to where its placed rectangle, its design slot
 * and the sheet overlap. Each crop can get a colour adjustment, is re-encoded as PNG art under a
 * fresh key, and becomes a Piece scaled into the Job's sheet units. Write does the reverse for one
 * page, rasterising it at 300 dpi into a single JPEG slot and saving the JSON through
 * JobFile.Atomic.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Galvebex {
 public static class MobilePackage{
  sealed class Slot{
   public int index{get;set;}
   public string name{get;set;}
   public string imageJpeg{get;set;}
   public double? centerDx{get;set;}
   public double? centerDy{get;set;}
   public double? scale{get;set;}
   public bool? applyAppearance{get;set;}
  }
  sealed class Package{
   public string app{get;set;}
   public int version{get;set;}
   public string mode{get;set;}
   public string sheetPreset{get;set;}
   public double? designWidthCm{get;set;}
   public double? designHeightCm{get;set;}
   public string colorProfile{get;set;}
   public bool colorSupportChart{get;set;}
   public List<Slot> slots{get;set;}
  }
  /// <summary>
  /// 48&lt;&lt;20 is 50,331,648 characters, the same figure as the file-size limit in Read.
  /// </summary>
  static JavaScriptSerializer Json(){return new JavaScriptSerializer{MaxJsonLength=48<<20,RecursionLimit=20};}
  static int Round(double n){return(int)Math.Round(n,MidpointRounding.AwayFromZero);}
  /// <summary>
  /// Rounds half away from zero, then limits to 0..255; for example 255.5 becomes 256 and then 255,
  /// and -3.2 becomes -3 and then 0.
  /// </summary>
  static byte Clamp(double n){return(byte)Math.Max(0,Math.Min(255,Round(n)));}
  /// <summary>
  /// Raises saturation around a luma weighted .213/.715/.072, scales by .96*1.24, subtracts 30.6,
  /// then applies a hue-rotation matrix. With textile the angle is 0 and the matrix is the
  /// identity, so a grey 128 pixel gives 128*1.1904-30.6≈121.77, stored as 122.
  /// </summary>
  static BitmapSource Appearance(BitmapSource img,bool textile){
   var src=new FormatConvertedBitmap(img,System.Windows.Media.PixelFormats.Bgr24,null,0);
   // The buffer has no row padding, so the stride is exactly three bytes per pixel.
   int w=src.PixelWidth,h=src.PixelHeight,stride=w*3;byte[]pixels=new byte[stride*h];src.CopyPixels(pixels,stride,0);
   double sat=textile?1.7:1.58,hueRad=textile?0:-1*Math.PI/180,c=Math.Cos(hueRad),si=Math.Sin(hueRad);
   double[] hue={.213+c*.787-si*.213,.715-c*.715-si*.715,.072-c*.072+si*.928,.213-c*.213+si*.143,.715+c*.285+si*.140,.072-c*.072-si*.283,.213-c*.213-si*.787,.715-c*.715+si*.715,.072+c*.928+si*.072};
   for(int i=0;i<pixels.Length;i+=3){
    // Bgr24 stores blue first, so red is at i+2.
    double r=pixels[i+2],g=pixels[i+1],b=pixels[i],ba=.213*r+.715*g+.072*b;
    double sr=(ba+(r-ba)*sat)*.96*1.24-30.6,sg=(ba+(g-ba)*sat)*.96*1.24-30.6,sb=(ba+(b-ba)*sat)*.96*1.24-30.6;
    pixels[i+2]=Clamp(hue[0]*sr+hue[1]*sg+hue[2]*sb);pixels[i+1]=Clamp(hue[3]*sr+hue[4]*sg+hue[5]*sb);pixels[i]=Clamp(hue[6]*sr+hue[7]*sg+hue[8]*sb);
   }
   var o=BitmapSource.Create(w,h,96,96,System.Windows.Media.PixelFormats.Bgr24,null,pixels,stride);o.Freeze();return o;
  }
  public static Job Read(string path,out Dictionary<string,Art>art){
   if(new FileInfo(path).Length>48<<20)throw new InvalidDataException("El paquete móvil supera los 48 MB.");
   var p=Json().Deserialize<Package>(File.ReadAllText(path));
   if(p==null||p.app!="Galvebex Print"||p.version>3||p.slots==null||p.slots.Count<1||p.slots.Count>3||(p.mode!="a4"&&p.mode!="mug"))throw new InvalidDataException("Paquete móvil no compatible.");
   if(p.sheetPreset!=null&&p.sheetPreset!="a4"&&p.sheetPreset!="letter")throw new InvalidDataException("Esta mesa admite paquetes móviles A4 y Carta.");
   if(p.colorProfile=="custom"||p.colorSupportChart)throw new InvalidDataException("Este paquete usa una prueba o un perfil de color específico del teléfono. Imprímelo desde el móvil.");
   var j=new Job{MobileSheet=true,Name=Path.GetFileNameWithoutExtension(path),Paper=p.sheetPreset=="letter"?"Carta":"A4"};art=new Dictionary<string,Art>();
   bool mug=p.mode=="mug";int sw=j.Paper=="A4"?2480:2550,sh=j.Paper=="A4"?3508:3300;
   // Converts centimetres to 300 dpi pixels; the A4 default of 21 cm gives about 2480.3.
   double gw=(p.designWidthCm??(mug?20:21))*300/2.54,gh=(p.designHeightCm??(mug?9:29.7))*300/2.54;
    // Written as negated comparisons so that NaN sizes are rejected too.
    if(!(gw>0)||!(gh>0)||!(gw<=25000)||!(gh<=25000))throw new InvalidDataException("Medidas móviles inválidas.");
   var sheet=new Rect(0,0,sw,sh);long pixels=0;var seen=new HashSet<int>();
   // Sorting by index means mug rows are built top to bottom; the seen set rejects duplicate
   // indices.
   foreach(var s in p.slots.OrderBy(a=>a.index)){
    if(s.index<0||s.index>2||!seen.Add(s.index)||string.IsNullOrEmpty(s.imageJpeg))throw new InvalidDataException("Diseño móvil inválido.");
    var a=Art.Load(Convert.FromBase64String(s.imageJpeg));var img=a.Image;pixels+=(long)img.PixelWidth*img.PixelHeight;
    // The pixel total accumulates across all slots, not per image.
    if(pixels>32000000)throw new InvalidDataException("El pedido móvil supera el límite de imágenes.");
    // A NaN scale fails both comparisons and is rejected.
    var scale=s.scale??1;if(!(scale>=.04&&scale<=12))throw new InvalidDataException("Escala móvil inválida.");
    double printW=Math.Max(1,Round(img.PixelWidth*scale)),printH=Math.Max(1,Round(img.PixelHeight*scale));
    double x=Round((s.centerDx??(sw/2d))-printW/2),y=Round((s.centerDy??(sh/2d))-printH/2);var dest=new Rect(x,y,printW,printH);
    // In mug mode the three rows share four equal gaps; at the 9 cm default,
    // rowH=(3508-3*1062.99)/4≈79.76 on A4. In a4 mode the single slot is centred vertically.
    double rowH=(sh-3*gh)/4,slotY=mug?rowH+s.index*(rowH+gh):(sh-gh)/2;
    var slot=new Rect((sw-gw)/2,slotY,gw,gh);var hit=Rect.Intersect(sheet,Rect.Intersect(dest,slot));
    // Slots that fall fully outside the sheet or their row are skipped without an error.
    if(hit.IsEmpty||hit.Width<1||hit.Height<1)continue;
    // Maps the overlap back to source pixels by dividing by the scale, clamped so the crop stays
    // inside the image.
    int srcX=Math.Max(0,Math.Min(img.PixelWidth-1,Round((hit.X-dest.X)*img.PixelWidth/printW))),srcY=Math.Max(0,Math.Min(img.PixelHeight-1,Round((hit.Y-dest.Y)*img.PixelHeight/printH))),srcW=Math.Min(img.PixelWidth-srcX,Math.Max(1,Round(hit.Width*img.PixelWidth/printW))),srcH=Math.Min(img.PixelHeight-srcY,Math.Max(1,Round(hit.Height*img.PixelHeight/printH)));
    BitmapSource cropped=new CroppedBitmap(img,new System.Windows.Int32Rect(srcX,srcY,srcW,srcH));
    if((s.applyAppearance??true) && (p.colorProfile=="webRigid"||p.colorProfile=="webTextile"))cropped=Appearance(cropped,p.colorProfile=="webTextile");
    var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(cropped));string key=Guid.NewGuid().ToString("N");
    using(var ms=new MemoryStream()){encoder.Save(ms);art.Add(key,Art.Load(ms.ToArray()));}
    // Converts from sheet pixels to the Job's sheet units using the ratios of Sheet width and
    // height to sw and sh.
    j.Pieces.Add(new Piece{Label=string.IsNullOrWhiteSpace(s.name)?"Diseño":s.name,Asset=key,X=hit.X*j.Sheet.Width/sw,Y=hit.Y*j.Sheet.Height/sh,Width=hit.Width*j.Sheet.Width/sw,Height=hit.Height*j.Sheet.Height/sh});
    // In a4 mode only the first slot that produces a visible piece is used.
    if(!mug)break;
   }
   if(j.Pieces.Count==0)throw new InvalidDataException("El paquete no contiene diseños visibles.");
   j.Validate();return j;
  }
  public static void Write(string path,Job job,Dictionary<string,Art>art,int page){
   job.Validate();var image=Artwork.Raster(job,art,page,300);var jpeg=new JpegBitmapEncoder{QualityLevel=98};jpeg.Frames.Add(BitmapFrame.Create(image));
   string b64; using(var ms=new MemoryStream()){jpeg.Save(ms);b64=Convert.ToBase64String(ms.ToArray());}
   // The single slot sits at the image centre with scale 1 and applyAppearance false, so reading
   // it back applies no recolouring.
   var doc=new {app="Galvebex Print",version=3,mode="a4",sheetPreset=job.Paper=="A4"?"a4":"letter",sizePreset="custom",designWidthCm=job.Sheet.Width/10.0,designHeightCm=job.Sheet.Height/10.0,dpi=300,pageWidth=image.PixelWidth,pageHeight=image.PixelHeight,copies=1,colorProfile="automatic",slots=new[]{new{index=0,name=job.Name,centerDx=image.PixelWidth/2.0,centerDy=image.PixelHeight/2.0,scale=1,applyAppearance=false,imageJpeg=b64}}};
   JobFile.Atomic(path,temp=>File.WriteAllText(temp,Json().Serialize(doc)));
  }
 }
}
