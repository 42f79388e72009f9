// Stand-in for the transport host's part: creates the agent once through the plug-in's factory, then
// for each message file raises the categorized-message event and writes the message as it leaves
// the agent to standard output. The agent's settings and log lie beside it in this output folder.
using LORLARIA.PiNuxeoAgent;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: TransportHost <message.eml>...");
    return 2;
}
RoutingAgent agent = new MailAgentRountingFactory().CreateAgent(new SmtpServer());
using Stream output = Console.OpenStandardOutput();
foreach (string path in args)
{
    MailItem item;
    using (FileStream file = File.OpenRead(path))
        item = new MailItem(file);
    agent.RaiseCategorizedMessage(item);
    item.Message.MimeDocument.WriteTo(output);
}
return 0;
