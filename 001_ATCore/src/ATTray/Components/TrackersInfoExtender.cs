/*
 * Totals tracker counts: the low, mid and high levels of one type, or all four types together.
 */
using System.Linq;

namespace ATTray.Components
{
    public static class TrackersInfoExtender
    {
        public static long Sum(this TrackersInfo ti)
        {
            return ti.Ads.Sum() + ti.Soc.Sum() + ti.Ecom.Sum() + ti.Misc.Sum();
        }
    }
    public static class TrackerTypeReportExtender
    {
        public static long Sum(this TrackerTypeReport ttr)
        {
            return ttr.Low + ttr.Mid + ttr.High;
        }
    }
}
