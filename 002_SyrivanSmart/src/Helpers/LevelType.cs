/*
 * Unknown is the zero value, so an unset field reads Unknown.
 */
namespace Syrivan.Smart.Helpers
{
    public enum LevelType
    {
        Unknown,
        Discrete,
        Scene
    }
}
