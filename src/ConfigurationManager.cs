/*
 * Loads agent settings once from an XML file beside the assembly and exposes them through static
 * read-only properties. Initialize deserializes the file into a ConfigurationSettings instance
 * held in one shared static field. Every property reads that field, so Initialize must have
 * succeeded first. Three of the properties substitute built-in names when the file leaves them
 * empty.
 */
using log4net;
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;

namespace LORLARIA.PiNuxeoAgent
{
    public static class ConfigurationManager
    {
        private static readonly ILog _Log = Helper.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Stays null until Initialize reads the file successfully, and the getters dereference it
        /// without a check.
        /// </summary>
        private static ConfigurationSettings _config = null;

        public static string SubjectPrefix { get { return _config.SubjectPrefix; } }
        public static string ServiceAddress { get { return _config.ServiceAddress; } }
        public static bool CreateEML { get { return _config.CreateEML; } }
        public static string WebProxy { get { return _config.WebProxyAddress; } }
        /// <summary>
        /// Null and empty values both fall back, so an empty CategoryValue element yields "Saved"
        /// while any non-empty text is returned unchanged.
        /// </summary>
        public static string CategoryValue { get { return string.IsNullOrEmpty(_config.CategoryValue) ? "Saved" : _config.CategoryValue; } }
        public static string SavedDateHeaderName { get { return string.IsNullOrEmpty(_config.SavedDateHeaderValue) ? "X-Pi-Saved-Date" : _config.SavedDateHeaderValue; } }
        public static string SavedListHeaderName { get { return string.IsNullOrEmpty(_config.SavedListHeaderValue) ? "X-Pi-Saved-List" : _config.SavedListHeaderValue; } }

        /// <summary>
        /// Initializes from the XML config file
        /// </summary>
        public static void Initialize()
        {
            // Only the first successful read takes effect. After a failed read the field is still
            // null, so another call reads the file again.
            if (_config == null)
            {
                _Log.DebugFormat("Reading configuration");
                try
                {
                    System.Runtime.Serialization.DataContractSerializer serializer = new System.Runtime.Serialization.DataContractSerializer(typeof(ConfigurationSettings));

                    // The stream and reader are disposed once read, so the file is not held open.
                    using (System.IO.FileStream fileStream = new FileStream(Helper.GetConfigFile(), FileMode.Open))
                    using (System.Xml.XmlDictionaryReader reader = System.Xml.XmlDictionaryReader.CreateTextReader(fileStream, new System.Xml.XmlDictionaryReaderQuotas()))
                        _config = (ConfigurationSettings)serializer.ReadObject(reader);

                    _Log.DebugFormat(@"Settings: Service Address {0}, Subject Prefix: {1}, Writing to file {2}, Web proxy address {3}, SavedDateHeader: {4}, SavedDateHeader: {5}, Category value: {6}", _config.ServiceAddress,
                        _config.SubjectPrefix, _config.CreateEML, _config.WebProxyAddress, _config.SavedDateHeaderValue, _config.SavedListHeaderValue, _config.CategoryValue);
                }
                catch (Exception ex)
                {
                    // The exception is logged and not rethrown, so callers continue with the
                    // settings still unset.
                    _Log.ErrorFormat("Error: {0}", ex.ToString());
                }
                finally
                {
                    _Log.DebugFormat("Read configuration");
                }
            }
        }
    }

    /// <summary>
    /// The name and namespace fix the XML root as Configuration in namespace PiNuxeoAgent. With no
    /// Order given, DataContractSerializer reads members alphabetically, which is the order
    /// declared here, so elements in the file must follow it; absent ones keep their defaults.
    /// </summary>
    [DataContract(Name = "Configuration", Namespace = "PiNuxeoAgent")]
    public class ConfigurationSettings
    {
        [DataMember]
        public string CategoryValue { get; set; }
        [DataMember]
        public bool CreateEML { get; set; }
        [DataMember]
        public string SavedDateHeaderValue { get; set; }
        [DataMember]
        public string SavedListHeaderValue { get; set; }
        [DataMember]
        public string ServiceAddress { get; set; }
        [DataMember]
        public string SubjectPrefix { get; set; }
        [DataMember]
        public string WebProxyAddress { get; set; }
    }
}
