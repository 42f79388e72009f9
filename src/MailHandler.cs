using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using log4net;
using System;
using System.IO;
using System.Reflection;

namespace LORLARIA.PiNuxeoAgent
{
    /// <summary>
    /// Class encapsulating Microsoft.Exchange.Data.Transport.MailItem to get/set headers.
    /// Microsoft.Exchange.Data.Transport.MailItem appears to remove all custome headers
    /// </summary>
    class MailHandler
    {
        /// <summary>
        /// Header edits go straight to the root MIME part of the message.
        /// </summary>
        private static readonly ILog _Log = Helper.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        internal enum EPropertyType
        {
            XHdrProp = 0,
            MAPIProp
        }

        /// <summary>
        /// Local storage for mail message
        /// MailItem is a intermediate message which is transmitted by Routing agent in exchange server
        /// </summary>
        private MailItem _mail;

        /// <summary>
        /// Constructor to create the class from Mail Item
        /// </summary>
        /// <param name="m">MailItem object</param>
        internal MailHandler(MailItem m)
        {
            this._mail = m;
        }

        #region Methods to set subject and date / other headers

        /// <summary>
        /// Sets Subject header in mail
        /// </summary>
        /// <param name="stSubject">subject</param>
        internal void SetSubject(string stSubject)
        {
            // A null mail is silently ignored here.
            if (this._mail != null)
            {
                _Log.DebugFormat("SetSubject(): Subject setting to {0} for mail", stSubject);
                this._mail.Message.Subject = stSubject;
                _Log.DebugFormat("SetSubject(): Subject set to {0}", stSubject);
            }
        }
        #endregion // Methods to set subject and date / other headers        

        #region Methods to get / set mime
        /// <summary>
        /// Returns a stream of mime from mail body
        /// </summary>
        internal Stream GetMimeContent()
        {
            // Dereferences the mail before the null check below, so a null mail throws here first.
            _Log.DebugFormat("GetMimeContent() - Getting mime for mail {0}", this._mail.Message.Subject);

            // On failure the error is logged and passed on, so no empty or partial message is sent.
            Stream stream = new MemoryStream();

            try
            {
                if (this._mail != null)
                {
                    // Write out the mime to a stream
                    Int64 cBytes = this._mail.Message.MimeDocument.WriteTo(stream);

                    // Flush the stream and reset its position) ;
                    stream.Flush();
                    // The caller reads from the start.
                    stream.Seek(0, SeekOrigin.Begin);

                    _Log.DebugFormat("GetMimeContent(): Bytes read {0},  stream length {1}, Current Position {2}", cBytes, stream.Length, stream.Position);
                }
            }
            catch (Exception ex)
            {
                _Log.ErrorFormat("GetMimeContent() - Error - {0}", ex.ToString());
                throw;
            }
            finally
            {
                _Log.DebugFormat("GetMimeContent() - Got mime for mail {0}", this._mail.Message.Subject);
            }

            return stream;
        }
        #endregion // Methods to get / set mime

        #region Methods to set and remove property headers        
        /// <summary>
        /// Sets property in the header
        /// </summary>
        /// <param name="stPropName">Property name to be set</param>
        /// <param name="stPropVal">Property value to be set</param>
        /// <param name="eProp">Type of the property MAPI / Header</param>
        internal void SetProperty(string stPropName, string stPropVal, EPropertyType eProp = EPropertyType.XHdrProp)
        {
            _Log.DebugFormat("SetProperty() Setting property {0} - {1} for mail {2}", stPropName, stPropVal, this._mail.Message.Subject);
            try
            {
                MimePart tnef = this._mail.Message.TnefPart;
                MimeDocument mimedoc = this._mail.Message.MimeDocument;
                HeaderList headers = mimedoc.RootPart.Headers;

                // Logs whether each part is null; the TNEF part is not otherwise used.
                _Log.DebugFormat("SetHeader(): Tnef null: {0}, mimedoc null: {1}, header list: {2}", tnef == null, mimedoc == null, headers == null);

                // Only the first header with this name is looked at; others with the same name
                // stay as they are.
                Header header = headers.FindFirst(stPropName);
                if (header == null)
                {
                    _Log.DebugFormat("SetProperty(): Header does not exist. Inserting new.");
                    TextHeader newHeader = new TextHeader(stPropName, stPropVal);

                    // New headers go before the current last header, not at the very end.
                    MimeNode refHeader = headers.LastChild;
                    var insertedHeader = headers.InsertBefore(newHeader, refHeader);

                    _Log.DebugFormat("SetProperty(): Header inserted: {0}", insertedHeader == null);
                }
                else
                {
                    _Log.DebugFormat("SetProperty(): Header exists. Updating value");
                    header.Value = stPropVal;
                }
            }
            catch (Exception ex)
            {
                _Log.ErrorFormat("SetProperty(): Error - {0}", ex.ToString());
            }

            _Log.DebugFormat("SetProperty() Set property '{0} - {1}' for mail: {2}", stPropName, stPropVal, this._mail.Message.Subject);
        }

        /// <summary>
        /// Remove header from the message
        /// </summary>
        /// <param name="stHeaderName">Name of the header to be removed</param>
        /// <param name="prop">Type of the property MAPI / Header</param>
        internal void RemoveHeader(string stHeaderName, EPropertyType prop = EPropertyType.XHdrProp)
        {
            _Log.DebugFormat("RemoveHader(): Removing '{0}' for mail: {1}", stHeaderName, this._mail.Message.Subject);

            try
            {
                MimePart tnef = this._mail.Message.TnefPart;
                MimeDocument mimedoc = this._mail.Message.MimeDocument;
                HeaderList headers = mimedoc.RootPart.Headers;

                _Log.DebugFormat("RemoveHader(): Tnef null: {0}, mimedoc null: {1}, header list: {2}", tnef == null, mimedoc == null, headers == null);

                // Only the first matching header is removed; repeated headers of this name remain.
                Header header = headers.FindFirst(stHeaderName);

                _Log.DebugFormat("RemoveHader(): {0} header found: {1}", stHeaderName, header != null);

                if (header != null)
                {
                    MimeNode oldHeader = headers.RemoveChild(header);

                    _Log.DebugFormat("RemoveHader(): Header removed: {0}", oldHeader != null);
                }
            }
            catch (Exception ex)
            {
                _Log.ErrorFormat("RemoveHader(): Error - {0}", ex.ToString());
            }

            _Log.DebugFormat("RemoveHader(): Removed {0} for mail {1}", stHeaderName, this._mail.Message.Subject);
        }
        #endregion // Methods to set and remove property headers
    }
}
