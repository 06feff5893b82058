// Stand-in for FFImageLoading.Svg.Forms: the SVG image view, display only.
namespace FFImageLoading.Svg.Forms
{
    public class SvgCachedImage : FFImageLoading.Forms.CachedImage
    {
    }
}
