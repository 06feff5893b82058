/*
 * Three values, with Hour as the default zero value.
 */
namespace Syrivan.Smart.Common
{
    public enum StatisticsViewType
    {
        Hour,
        Day,
        Week
    }
}
