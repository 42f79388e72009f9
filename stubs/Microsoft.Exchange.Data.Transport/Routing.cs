// Stand-in for the mail server's transport API (routing agents): the host loads a factory, asks it for
// an agent and raises the categorized-message event on it for each message.
namespace Microsoft.Exchange.Data.Transport.Routing
{
    public abstract class RoutingAgentFactory
    {
        public abstract RoutingAgent CreateAgent(SmtpServer server);
    }

    public delegate void CategorizedMessageEventHandler(CategorizedMessageEventSource source, QueuedMessageEventArgs e);

    public abstract class RoutingAgent
    {
        public event CategorizedMessageEventHandler OnCategorizedMessage;

        /// <summary>The host's side: runs the agent's categorized-message handlers on the item.</summary>
        public void RaiseCategorizedMessage(MailItem mailItem)
        {
            OnCategorizedMessage?.Invoke(new CategorizedMessageEventSource(), new QueuedMessageEventArgs(mailItem));
        }
    }

    public class QueuedMessageEventArgs
    {
        internal QueuedMessageEventArgs(MailItem mailItem)
        {
            MailItem = mailItem;
        }

        public MailItem MailItem { get; }
    }

    public class CategorizedMessageEventSource
    {
        internal CategorizedMessageEventSource()
        {
        }
    }

    public class SubmittedMessageEventSource
    {
    }

    public class RoutedMessageEventSource
    {
    }

    public class ResolvedMessageEventSource
    {
    }
}
