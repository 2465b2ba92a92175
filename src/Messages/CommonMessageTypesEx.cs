/*
 * Defines the abstract request type, which marks itself as a REQUEST transaction and must supply a
 * response, and a concrete Request that returns a stored response.
 */
namespace Messages
{
    using Core;
    using Commands;

    public abstract class RequestBase : Core.TransactionItem
    {
        public abstract Response GetResponse();

        public RequestBase()
        {
            this.SetTrnType(Core.TransactionItem.TransactionKind.REQUEST);
        }

    }

}

namespace Commands
{
    using Core;
    using Messages;

    public class Request : RequestBase
    {
        private Response _response;

        public Request()
        {
            this.SetTrnType(TransactionItem.TransactionKind.REQUEST);
        }

        public override Response GetResponse()
        {
            return this._response;
        }

    }

}
