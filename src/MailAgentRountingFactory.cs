/*
 * Exchange obtains routing agents here; each call returns a new MailAgent that shares the static
 * configuration.
 */
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport;

namespace LORLARIA.PiNuxeoAgent
{
    public class MailAgentRountingFactory : RoutingAgentFactory
    {
        public override RoutingAgent CreateAgent(SmtpServer server)
        {
            return new MailAgent();
        }
    }
}
