using System.Data;
using ATStorage;

namespace ATTray.Components
{
    public partial class StatsStorage
    {
        /// <summary>
        /// Number of stored host/tracker rows that fingerprinted, for the same cutoff and host as
        /// TrackerTypeLevelReport.
        /// </summary>
        protected void FingerprintingReport(string dateOffset, string host, TrackerReport report)
        {
            using (IDbCommand dbCommand = _connection.CreateCommand())
            {
                dbCommand.CommandText = StatsStorageConst.FingerprintingQueryCommand;
                dbCommand.AddParam("@dateOffset", dateOffset);
                dbCommand.AddParam("@host", host);

                report.Fp = (int)(long)dbCommand.ExecuteScalar();
            }
        }
    }
}
