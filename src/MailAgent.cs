/*
 * An Exchange routing agent that sends each categorized message to a REST service and tags the
 * message with the outcome. The constructor loads configuration once per process and attaches
 * ProcessMessage to the categorized-message event. ProcessMessage strips Keywords, may prefix the
 * subject, takes the MIME through MailHandler and hands it to PostData, which posts it as Base64
 * inside JSON and parses the nested reply. On a saved result it writes category, date and
 * saved-list headers and may replace the subject.
 */
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using log4net.Core;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;

namespace LORLARIA.PiNuxeoAgent
{
    class MailAgent : RoutingAgent
    {
        private static readonly ILog _Log = Helper.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Shared by all agent instances, and together with _objLock it gates the one-time
        /// ConfigurationManager.Initialize call. It is set once that call returns, whether or not
        /// the read succeeded.
        /// </summary>
        private static bool _bInitialized = false;
        private static object _objLock = new object();

        public MailAgent()
        {
            if (!_bInitialized)
            {
                lock (_objLock)
                {
                    _Log.DebugFormat("Locking to read config file");
                    ConfigurationManager.Initialize();
                    _bInitialized = true;
                }               
            }
            // Each instance subscribes its own handler, while all instances share the static
            // configuration.
            this.OnCategorizedMessage += new CategorizedMessageEventHandler(MailAgent_OnCategorizedMessage);
        }

        void MailAgent_OnSubmittedMessage(SubmittedMessageEventSource source, QueuedMessageEventArgs e)
        {
            ProcessMessage(e);
        }

        void MailAgent_OnRoutedMessage(RoutedMessageEventSource source, QueuedMessageEventArgs e)
        {
            ProcessMessage(e);
        }

        void MailAgent_OnCategorizedMessage(CategorizedMessageEventSource source, QueuedMessageEventArgs e)
        {
            ProcessMessage(e);
        }

        void MailAgent_OnResolvedMessage(ResolvedMessageEventSource source, QueuedMessageEventArgs e)
        {
            ProcessMessage(e);
        }

        private void ProcessMessage(QueuedMessageEventArgs e)
        {
            String strSubject = e.MailItem.Message.Subject;
            string sender = e.MailItem.Message.From.NativeAddress;

            // Ignore if submission message
            if (strSubject.StartsWith(@"MBTSubmission/StoreDriverSubmission") || sender.Contains("inboundproxy@inboundproxy.com")) { return; }

            _Log.InfoFormat("ProcessMessage(): Start {0}", e.MailItem.Message.Subject);

            try
            {
                // Wrapping in a MailItem object   
                MailHandler mHandler = new MailHandler(e.MailItem);

                // Keywords is removed before the MIME is captured, so the posted copy carries no
                // earlier category. It is written again only if the service reports a save.
                mHandler.RemoveHeader("Keywords", MailHandler.EPropertyType.XHdrProp);

                // The prefix is applied before GetMimeContent, so the posted MIME already carries
                // the prefixed subject. With an empty prefix the subject is left alone.
                if (!string.IsNullOrEmpty(PiNuxeoAgent.ConfigurationManager.SubjectPrefix))
                {
                    _Log.DebugFormat("Setting subject");
                    mHandler.SetSubject(PiNuxeoAgent.ConfigurationManager.SubjectPrefix + e.MailItem.Message.Subject);
                }

                _Log.DebugFormat("Getting mime");
                Stream mimeContent = mHandler.GetMimeContent();

                // Get Mime of the item and POST to the Restful service
                SaveEmailResult result = PostData(mimeContent);

                var resultJson = result.ToJSON();
                _Log.DebugFormat("Response JSON: {0}", resultJson);

                // PostData returns null after a failure it has logged; that counts as not saved.
                if (result != null && result.Saved)
                {
                    // The headers below are written after the post, so the service's copy never
                    // contains them.
                    DateTime time = DateTime.Now;
                    mHandler.SetProperty("Keywords", PiNuxeoAgent.ConfigurationManager.CategoryValue, MailHandler.EPropertyType.XHdrProp);
                    // Year, month and day are written without zero padding, so a single-digit
                    // month or day appears as one digit.
                    mHandler.SetProperty(PiNuxeoAgent.ConfigurationManager.SavedDateHeaderName, string.Format("{0}-{1}-{2}", time.Year, time.Month, time.Day), MailHandler.EPropertyType.XHdrProp);
                    
                    string strSavedList = "";
                    // Joins the saved names with ", ", so ["A", "B"] gives "A, B" and a single
                    // entry has no separator.
                    for (int i=0; i < result.SavedMessage.Length; i++)
                    {
                        if (i > 0) strSavedList += ", ";
                        strSavedList += result.SavedMessage[i];
                    }
                    _Log.DebugFormat("Setting SavedList: {0}", strSavedList);
                    mHandler.SetProperty(PiNuxeoAgent.ConfigurationManager.SavedListHeaderName, strSavedList, MailHandler.EPropertyType.XHdrProp);

                    // Update the subject line if told to do so
                    if (!string.IsNullOrEmpty(result.AmendedSubjectLine))
                    {
                        _Log.DebugFormat("Setting new subject: {0}", result.AmendedSubjectLine);
                        mHandler.SetSubject(result.AmendedSubjectLine);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures from header edits or MIME capture are logged and swallowed, so the
                // message continues through transport with whatever changes were already made.
                _Log.ErrorFormat("ProcessMessage(): Error - {0}", ex.ToString());
            }
            finally
            {
                _Log.InfoFormat("ProcessMessage() : Finished {0}", e.MailItem.Message.Subject);
            }
        }

        /// <summary>
        /// Posts to the RESTful service given the stream passed in
        /// </summary>
        /// <param name="sm">The input stream</param>
        /// <returns>output stream</returns>
        private SaveEmailResult PostData(Stream sm)
        {
            // Returns the parsed SaveEmailResult, or null after any exception, which is logged.
            // The End line is logged only on that failure path, because success returns inside the
            // using block.
            _Log.InfoFormat("PostData(): Begin");

            try
            {
                HttpWebRequest req = WebRequest.Create(new Uri(ConfigurationManager.ServiceAddress)) as HttpWebRequest;

                var user = "Administrator";
                var pass = "<password>";
                var authInfo = user + ":" + pass;
                // For Basic authentication the user and password are joined with a colon, encoded
                // as UTF-8 and then as Base64.
                authInfo = Convert.ToBase64String(Encoding.UTF8.GetBytes(authInfo));

                req.Headers.Add("Authorization", "Basic " + authInfo);

                // With a proxy address configured, the request goes through it, and bypassOnLocal
                // false sends local addresses through it too.
                if (!string.IsNullOrEmpty(ConfigurationManager.WebProxy))
                {
                    System.Net.WebProxy proxy = new System.Net.WebProxy(ConfigurationManager.WebProxy, false);
                    req.Proxy = proxy;
                }

                req.Method = "POST";
                req.ContentType = "application/json+nxrequest";
                // parameters to be passed to the SaveEmail operation on Nuxeo:
                //         -- The mail message in MIME format
                var saveEmailParams = new SaveEmailRequest();

                using (MemoryStream ms = new MemoryStream())
                {
                    // After the copy, sm is at its end. The whole MIME is Base64-encoded into
                    // emailMessage, and textFormat tells the service how to read it.
                    Helper.CopyStream(sm, ms);
                    var b64 = Convert.ToBase64String(ms.ToArray());
                    saveEmailParams.Params.Add("emailMessage", b64);
                    saveEmailParams.Params.Add("textFormat", "BASE64");

                    _Log.DebugFormat( @"PostData(): stream size - {0}", sm.Length.ToString());
                    // Rewinds sm because the copy above consumed it; without this the .eml file
                    // would be empty.
                    sm.Seek(0, SeekOrigin.Begin);
                    if( ConfigurationManager.CreateEML) {
                        _Log.DebugFormat( @"Writing to file.");
                        // A new GUID name for each message keeps the .eml copies from overwriting
                        // one another.
                        string stFullPath = System.IO.Path.Combine( Helper.GetLibraryFolder(), Guid.NewGuid().ToString() + ".eml");
                        WriteToFile( sm, stFullPath);
                    }
                }

                var saveEmailReqJson = saveEmailParams.ToJSON();
                _Log.DebugFormat(@"Sending SaveEmailRequest: {0}", saveEmailReqJson);

                byte[] data = Encoding.UTF8.GetBytes(saveEmailReqJson);
                req.ContentLength = data.Length;
                _Log.DebugFormat( "PostData(): Data encoded");
                using (var stream = req.GetRequestStream())
                    stream.Write(data, 0, data.Length);
                _Log.DebugFormat("PostData(): Request sent");

                // Retrieve result
                using (HttpWebResponse resp = req.GetResponse() as HttpWebResponse)
                {
                    _Log.DebugFormat("PostData(): Getting response");
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(SaveEmailResponse));
                    // The reply is parsed twice. Its value member is itself a JSON string, which
                    // is encoded to UTF-8 and deserialized again as SaveEmailResult.
                    SaveEmailResponse emailResponse = serializer.ReadObject(resp.GetResponseStream()) as SaveEmailResponse;

                    _Log.DebugFormat(@"Got result JSON: {0}", emailResponse.ResultJson);

                    serializer = new DataContractJsonSerializer(typeof(SaveEmailResult));
                    MemoryStream inputSm = new MemoryStream( Encoding.UTF8.GetBytes( emailResponse.ResultJson));
                    return serializer.ReadObject(inputSm) as SaveEmailResult;
                }
            }
            catch (Exception ex)
            {
                _Log.ErrorFormat("PostData(): Error - {0}", ex.ToString());
            }

            _Log.InfoFormat("PostData(): End");

            return null;
        }

        /// <summary>
        /// Write the stream to the file
        /// </summary>
        /// <param name="sm">The stream to copy from</param>
        /// <param name="stFullPath">The path to write to</param>
        /// <returns>true if a succesful write</returns>
        private Boolean WriteToFile(Stream sm, string stFullPath)
        {
            _Log.DebugFormat("Writing to file");

            Boolean isInputStreamSuccessful = false;

            using (FileStream outStream = new FileStream(stFullPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                int i;
                // The buffer is the size of the whole stream, so one Read usually copies
                // everything, and the loop covers shorter reads. The method returns true once any
                // bytes are written and false for an empty stream.
                byte[] buffer = new byte[sm.Length];
                while ((i = sm.Read(buffer, 0, buffer.Length)) > 0)
                {
                    outStream.Write(buffer, 0, i);

                    isInputStreamSuccessful = true;

                    _Log.DebugFormat("Wrote {0} bytes", i);
                }
                _Log.DebugFormat("WriteToFile(): Read byte size - {0}", i);
                // Closes the caller's MIME stream, which PostData does not use after this call.
                sm.Close();
            }

            return isInputStreamSuccessful;
        }
    }
}
