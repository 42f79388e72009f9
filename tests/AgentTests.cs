using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using LORLARIA.PiNuxeoAgent;
using Microsoft.AspNetCore.Builder;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Extensions.Hosting;
using MimeKit;
using SaveEmailService;
using Xunit;

// The agent's settings are read once a process and every test posts to the same ServiceAddress,
// so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LORLARIA.PiNuxeoAgent.Tests
{
    public class AgentTests
    {
        /// <summary>Made as the host makes it; the first agent of the process reads the settings.</summary>
        private readonly RoutingAgent _agent = new MailAgentRountingFactory().CreateAgent(new SmtpServer());

        /// <summary>
        /// Header lines in headers must each end in CRLF, or be empty for none; the stale Keywords:
        /// Unfiled line lets tests see whether the agent removes or replaces it.
        /// </summary>
        private static string Message(string from, string headers, string subject = "Report")
        {
            return "From: " + from + "\r\n" + headers + "Keywords: Unfiled\r\nSubject: " + subject + "\r\nMIME-Version: 1.0\r\n\r\nBody text\r\n";
        }

        /// <summary>Runs the message through the agent as the host does and writes what leaves it.</summary>
        private string Deliver(string mime)
        {
            MailItem item = new MailItem(new MemoryStream(Encoding.UTF8.GetBytes(mime)));
            _agent.RaiseCategorizedMessage(item);
            MemoryStream output = new MemoryStream();
            // WriteTo writes CRLF line ends, so a CRLF input that the agent leaves alone comes
            // back as the same string.
            item.Message.MimeDocument.WriteTo(output);
            return Encoding.UTF8.GetString(output.ToArray());
        }

        /// <summary>
        /// Reparsing lets the asserts read headers by name rather than by text position.
        /// </summary>
        private static MimeMessage Parse(string mime)
        {
            return MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(mime)));
        }

        /// <summary>Runs the archive stand-in at the shipped ServiceAddress, filing into a new folder.</summary>
        private static WebApplication StartArchive(out string store)
        {
            // A new folder for each test, so the listings see only this test's files.
            store = Directory.CreateTempSubdirectory().FullName;
            WebApplication archive = new ArchiveService(store).Build(new Uri(ConfigurationManager.ServiceAddress).GetLeftPart(UriPartial.Authority) + "/");
            // Start returns once the app is listening, so the test can deliver while the service
            // runs; each test disposes the app through its using block.
            archive.Start();
            return archive;
        }

        [Fact]
        public void FactoryAgentReadsShippedSettingsAndDropsStaleKeywordsWhenServiceIsDown()
        {
            XNamespace ns = "PiNuxeoAgent";
            // ServiceAddress must equal the ServiceAddress element, in the PiNuxeoAgent namespace,
            // of the file Helper.GetConfigFile names.
            Assert.Equal(XDocument.Load(Helper.GetConfigFile()).Root.Element(ns + "ServiceAddress").Value, ConfigurationManager.ServiceAddress);

            // No archive runs in this test, so the POST cannot succeed; the agent is expected to
            // drop the stale Keywords, add no saved date and keep the subject.
            MimeMessage output = Parse(Deliver(Message("ann@example.com", "To: bob@example.com\r\n")));

            Assert.Null(output.Headers["Keywords"]);
            Assert.Null(output.Headers[ConfigurationManager.SavedDateHeaderName]);
            Assert.Equal("Report", output.Subject);
        }

        [Fact]
        public void SavedMessageIsFiledForEachRecipientAndTagged()
        {
            using (StartArchive(out string store))
            {
                MimeMessage output = Parse(Deliver(Message("ann@example.com", "To: bob@example.com\r\nCc: carol@example.com\r\n")));

                // Paths relative to the store, sorted, so the recipient folders come out as bob
                // then carol.
                string[] stored = Directory.GetFiles(store, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(store, f)).OrderBy(f => f).ToArray();
                Assert.Equal(new[] { "bob@example.com", "carol@example.com" }, stored.Select(Path.GetDirectoryName));
                DateTime today = DateTime.Now;
                Assert.Equal("Saved", output.Headers["Keywords"]);
                // Date parts carry no zero padding: month 3, day 2 gives a value ending in -3-2.
                Assert.Equal($"{today.Year}-{today.Month}-{today.Day}", output.Headers["X-Pi-Saved-Date"]);
                Assert.Equal(string.Join(", ", stored), output.Headers["X-Pi-Saved-List"]);
                // Every copy shares one reference file name, so the first file's name is the one
                // expected in brackets after the subject.
                Assert.Equal($"Report [{Path.GetFileName(stored[0])}]", output.Subject);
            }
        }

        [Fact]
        public void MessageWithoutRecipientIsNotSavedAndNotTagged()
        {
            using (StartArchive(out string store))
            {
                MimeMessage output = Parse(Deliver(Message("ann@example.com", "")));

                Assert.Empty(Directory.GetFileSystemEntries(store));
                Assert.Null(output.Headers["Keywords"]);
                Assert.Equal("Report", output.Subject);
            }
        }

        /// <summary>
        /// A Subject holding the submission marker, or a From of the inbound proxy address, must
        /// leave the message byte-identical and post nothing even while the archive runs.
        /// </summary>
        [Theory]
        [InlineData("ann@example.com", "MBTSubmission/StoreDriverSubmission report")]
        [InlineData("inboundproxy@inboundproxy.com", "Report")]
        public void SubmissionAndInboundProxyMessagesPassUntouched(string from, string subject)
        {
            using (StartArchive(out string store))
            {
                string input = Message(from, "To: bob@example.com\r\n", subject);

                Assert.Equal(input, Deliver(input));
                Assert.Empty(Directory.GetFileSystemEntries(store));
            }
        }

        [Fact]
        public void HostWithPrefixAndCreateEmlSettingsPrefixesSubjectAndWritesCopy()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            // Copies the whole build output, TransportHost.dll and shipped settings included, so
            // the edit reaches only the child process.
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            string config = Path.Combine(folder, "PiNuxeoAgentConfig.xml");
            // The plain text replace only matches if the shipped file holds exactly an empty
            // SubjectPrefix and CreateEML set to false.
            File.WriteAllText(config, File.ReadAllText(config)
                .Replace("<SubjectPrefix></SubjectPrefix>", "<SubjectPrefix>[Ext] </SubjectPrefix>")
                .Replace("<CreateEML>false</CreateEML>", "<CreateEML>true</CreateEML>"));
            File.WriteAllText(Path.Combine(folder, "in.txt"), Message("ann@example.com", "To: bob@example.com\r\n"));

            ProcessStartInfo start = new ProcessStartInfo("dotnet", new[] { Path.Combine(folder, "TransportHost.dll"), Path.Combine(folder, "in.txt") }) { RedirectStandardOutput = true };
            using (Process host = Process.Start(start))
            {
                // Reading all of standard output before WaitForExit keeps a full pipe from
                // blocking the child.
                MimeMessage output = Parse(host.StandardOutput.ReadToEnd());
                host.WaitForExit();

                Assert.Equal("[Ext] Report", output.Subject);
                // Single requires exactly one .eml in the copied folder, the copy written with
                // CreateEML on, and it must carry the prefixed subject too.
                Assert.Equal("[Ext] Report", Parse(File.ReadAllText(Directory.GetFiles(folder, "*.eml").Single())).Subject);
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ConvertToStringReturnsTheStreamText()
        {
            // ConvertToString, an extension on Stream, must return the stream's whole text.
            Assert.Equal("Body text", new MemoryStream(Encoding.UTF8.GetBytes("Body text")).ConvertToString());
        }
    }
}
