// Compile-time stand-in for System.Runtime.WindowsRuntime: only the Size that
// Notifications.cs hands to GetLogo. Windows' own assembly replaces it at run time.
namespace Windows.Foundation
{
    public struct Size
    {
        public Size(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; set; }
        public double Height { get; set; }
    }
}
