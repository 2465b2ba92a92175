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

        public bool IsValid() { return this._valid; }

        /// <summary>
        /// Stores the valid flag only; it does not set the ready event as Signal does.
        /// </summary>
        public void SetValid(bool valid) { this._valid = valid; }

        private void LinkToRequest(RequestBase request)
        {
            this.SetRelatedTextItem(request.GetRelatedTextItem());
            // Both links are set so either side can find the other.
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
