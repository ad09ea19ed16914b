/*
 * Report chart kinds; zero is Invalid, so an unset field matches no chart.
 */
namespace Jalvivik.ObjectModule.ConsoleDisplaySettings
{
    public enum ReportChartType2
    {
        Invalid = 0,
        // 1D charts
        PIE,
        // 2D Charts
        Summary,
        History,
        URLBreakdown
    }
    
}
