/*
 * Tracks a growing retry delay: each CalculateTimeout call doubles the previous delay, starting at
 * 5 minutes and capped at 60, and ResetTimeout returns it to the starting state. NominalTimeout
 * and ShortTimeout are fixed 2 s and 30 s values exposed separately. CurrentTimeout reports the
 * last calculated delay, which is zero after a reset.
 */
using System;

namespace BELDENIA.Oxygen.Spoc
{
    public interface IOxygenTimeouts
    {
        TimeSpan CurrentTimeout { get; }
        TimeSpan NominalTimeout { get; }
        TimeSpan ShortTimeout { get; }

        TimeSpan CalculateTimeout();
        TimeSpan ResetTimeout();
    }

    public class OxygenTimeouts : IOxygenTimeouts
    {

        private const int SLEEPFACTOR = 2;
        private readonly TimeSpan _nominalDelay = TimeSpan.FromSeconds(2);
        private readonly TimeSpan _shortDelay = TimeSpan.FromSeconds(30);

        private readonly TimeSpan _minSleep = TimeSpan.FromMinutes(5);
        private readonly TimeSpan _maxSleep = TimeSpan.FromMinutes(60);

        /// <summary>
        /// Zero marks the reset state, which CalculateTimeout treats as the first call.
        /// </summary>
        private TimeSpan _lastTimeout = new TimeSpan(0, 0, 0);

        public TimeSpan CurrentTimeout
        {
            get { return this._lastTimeout; }
        }

        public TimeSpan NominalTimeout
        {
            get { return _nominalDelay; }
        }
        public TimeSpan ShortTimeout
        {
            get { return _shortDelay; }
        }

        /// <summary>
        /// Successive calls from zero give 5, 10, 20, 40, then 60 minutes, and stay at 60 because
        /// doubling to 80 or 120 exceeds the cap.
        /// </summary>
        public TimeSpan CalculateTimeout()
        {
            var ms = this._lastTimeout.TotalMilliseconds;
            if (ms == 0)
            {
                ms = _minSleep.TotalMilliseconds;
            }
            else
            {
                ms *= SLEEPFACTOR;
                if (ms > _maxSleep.TotalMilliseconds)
                {
                    ms = _maxSleep.TotalMilliseconds;
                }
            }

            this._lastTimeout = TimeSpan.FromMilliseconds(ms);
            return this._lastTimeout;

        }

        /// <summary>
        /// Returns the nominal 2 s delay rather than the cleared zero, and the next
        /// CalculateTimeout starts again at 5 minutes.
        /// </summary>
        public TimeSpan ResetTimeout()
        {
            this._lastTimeout = TimeSpan.FromMilliseconds(0);
            return this.NominalTimeout;
        }

    }
}
