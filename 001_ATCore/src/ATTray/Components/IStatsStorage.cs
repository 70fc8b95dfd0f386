/*
 * Disposable stats store: updates from text, clears, and returns trackers or paged hosts as text.
 */
using System;

namespace ATTray.Components
{
    public interface IStatsStorage : IDisposable
    {
        void UpdateStats(string updateData);
        void ClearStats();
        string GetTrackers(long days, string host);
        string GetHosts(long days, long startRecord, long countOfRecords);
    }
}
