// Stand-in for the host's message engine (Hermes): the base class of its consumers. The engine creates the
// consumer of an event, sets the transaction it carries (hermes.MTTransaction.Request.Data, the request's XML)
// and calls Process(): true ends the transaction as done, false as failed.
namespace Hermes
{
    public abstract class TransactionGenericBase
    {
        public Core.Engine hermes { get; } = new Core.Engine();

        public abstract bool Process();
    }
}

namespace Hermes.Core
{
    /// <summary>The engine's side of a consumer: the transaction being processed.</summary>
    public class Engine
    {
        public MTTransaction MTTransaction { get; } = new MTTransaction();
    }

    public class MTTransaction
    {
        public MTRequest Request { get; } = new MTRequest();
    }

    public class MTRequest
    {
        /// <summary>The request's data, e.g. &lt;rows&gt;&lt;kServerRow name="agentGuid" value=".."/&gt;&lt;/rows&gt;; null for a timed event.</summary>
        public string Data { get; set; }
    }
}
