namespace Selmelia.Modules
{
    public static partial class ImageProcessor
    {
    }
}
