// Stand-in for the Windows-only Windows.Foundation.Rect: a word's box in pixels, as PririTix reads it.
namespace Windows.Foundation {
    public struct Rect {
        public Rect(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
        public double X { get; }
        public double Y { get; }
        public double Width { get; }
        public double Height { get; }
    }
}
