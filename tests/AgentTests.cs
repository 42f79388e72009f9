using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using LORLARIA.PiNuxeoAgent;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using MimeKit;
using Xunit;

// The agent's settings are read once a process and every test posts to the same ServiceAddress,
// so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LORLARIA.PiNuxeoAgent.Tests
{
    public class AgentTests
    {
        private static string Message(string headers)
        {
            return "From: ann@example.com\r\nTo: bob@example.com\r\n" + headers + "Subject: Report\r\n\r\nBody text\r\n";
        }

        /// <summary>Runs the message through the agent as the host does and reads back what leaves it.</summary>
        private static MimeMessage Deliver(RoutingAgent agent, string mime)
        {
            MailItem item = new MailItem(new MemoryStream(Encoding.UTF8.GetBytes(mime)));
            agent.RaiseCategorizedMessage(item);
            MemoryStream output = new MemoryStream();
            item.Message.MimeDocument.WriteTo(output);
            output.Position = 0;
            return MimeMessage.Load(output);
        }

        [Fact]
        public void FactoryAgentReadsShippedSettingsAndDropsStaleKeywordsWhenServiceIsDown()
        {
            RoutingAgent agent = new MailAgentRountingFactory().CreateAgent(new SmtpServer());
            XNamespace ns = "PiNuxeoAgent";
            Assert.Equal(XDocument.Load(Helper.GetConfigFile()).Root.Element(ns + "ServiceAddress").Value, ConfigurationManager.ServiceAddress);

            MimeMessage output = Deliver(agent, Message("Keywords: Saved\r\n"));

            Assert.Null(output.Headers["Keywords"]);
            Assert.Null(output.Headers[ConfigurationManager.SavedDateHeaderName]);
            Assert.Equal("Report", output.Subject);
        }
    }
}
