using Core;

namespace Messages
{
    /// <summary>
    /// Creating a response links it both ways with its request and takes the request's timing,
    /// tries and addresses.
    /// </summary>
    public class Response : TransactionItem
    {
        private bool _valid;

        public Response(RequestBase request)
        {
            this.SetTrnType(TransactionItem.TransactionKind.RESPONSE);
            this.LinkToRequest(request);
        }

        /// <summary>
        /// Hides the base GetOtherItem; through a Response reference it returns the valid flag, not
        /// the linked request.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public bool GetOtherItem() { return this._valid; }

        /// <summary>
        /// Hides the base Signal: it stores the valid flag and does not set the ready event.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public void Signal(bool valid) { this._valid = valid; }

        private void LinkToRequest(RequestBase request)
        {
            this.SetRelatedTextItem(request.GetRelatedTextItem());
            // base is used because this class hides SetOtherItem-related names; both links are set
            // so either side can find the other.
            base.SetOtherItem(request);
            request.SetOtherItem(this);

            this.TextTrnItemsTotal = request.TextTrnItemsTotal;
            this.TextTrnItemsThis = request.TextTrnItemsThis;
            this.dtTrnStart = request.dtTrnStart;
            this.AckDurationMs = request.AckDurationMs;
            this.TriesLeft = request.TriesLeft;
            this.AddrFromAsString = request.AddrFromAsString;
            this.AddrToAsString = request.AddrToAsString;
            this.OptDelayMs = request.OptDelayMs;

        }

        public virtual string GetText(int index)
        {
            return null;
        }

    }

}
