/*
 * Records four timestamps that all start at the construction time. Each Mark method overwrites one
 * of them with the current time. Each Get method returns the whole milliseconds since construction
 * as text, or an empty string when that mark was never set.
 */
using Core;
using Calendar;
using Messages;
using Commands;

namespace Core
{
    /// <summary>
    /// Time table for NODE PARAMETERS fetching...
    /// </summary>
    public class RequestTimings
    {
        System.DateTime _reqStart;
        System.DateTime _reqEndTime;
        System.DateTime _ackOKTime;
        System.DateTime _ackSentTime;

        public RequestTimings()
        {
            _ackSentTime = _ackOKTime = _reqEndTime = _reqStart = System.DateTime.Now;
        }

        public void MarkAckReceived()
        {
            _ackOKTime = System.DateTime.Now;
        }

        public void MarkAckSent()
        {
            _ackSentTime = System.DateTime.Now;
        }

        public void MarkRequestEnded()
        {
            _reqEndTime = System.DateTime.Now;
        }

        private string FormatDuration(System.DateTime start, System.DateTime end)
        {
            System.TimeSpan tmpTime = (end - start);
            // An unset mark gives a span of 0, which returns "". A span of 1234.7 ms returns
            // "1234", and 0.4 ms returns "0".
            return tmpTime.TotalMilliseconds <= 0 ? string.Empty : ((int)tmpTime.TotalMilliseconds).ToString();
        }

        public string GetRequestDuration()
        {
            return this.FormatDuration(_reqStart, _reqEndTime);
        }

        public string GetAckReceivedDuration()
        {
            return this.FormatDuration(_reqStart, _ackOKTime);
        }

        public string GetAckSentDuration()
        {
            return this.FormatDuration(_reqStart, _ackSentTime);
        }
    }
}
