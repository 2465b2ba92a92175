/*
 * Marks itself as a SPONTANEOUS transaction on construction, and its per-index text accessor
 * returns null here.
 */
namespace Messages
{
    using Core;

    public class Notification : Core.TransactionItem
    {

        public bool _valid = false;

        public Notification()
        {
            this.SetTrnType(TransactionItem.TransactionKind.SPONTANEOUS);
        }

        public virtual string GetText(int index)
        {
            return null;
        }

    }

}
