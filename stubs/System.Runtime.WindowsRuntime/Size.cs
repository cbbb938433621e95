// Compile-time stand-in for the projection of Windows.Foundation.Size in System.Runtime.WindowsRuntime
// (Output.PdfPage reads current.Size). Windows loads its own assembly at run time.
namespace Windows.Foundation
{
    public struct Size
    {
        public double Width { get; set; }
        public double Height { get; set; }
    }
}
