// Stand-in for Plugin.Multilingual: the phone's current culture.
using System.Globalization;

namespace Plugin.Multilingual
{
    public interface IMultilingual
    {
        CultureInfo CurrentCultureInfo { get; }
    }

    public static class CrossMultilingual
    {
        public static IMultilingual Current { get; } = new MultilingualState();
    }

    public class MultilingualState : IMultilingual
    {
        public CultureInfo CurrentCultureInfo { get; } = CultureInfo.CurrentUICulture;
    }
}
