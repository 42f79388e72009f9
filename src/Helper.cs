/*
 * Shared utilities: finding the config file beside the executing assembly, creating log4net
 * loggers configured from that file, serializing data-contract objects to JSON text, and copying
 * between streams.
 */
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;

namespace LORLARIA.PiNuxeoAgent
{
    public static class Helper
    {
        public static ILog GetLogger(Type type)
        {
            // The log4net configuration is reloaded from the agent's XML file on every call, which
            // happens once for each class whose static logger uses this method.
            XmlConfigurator.Configure(new FileInfo(GetConfigFile()));
            return LogManager.GetLogger(type);
        }

        public static string GetConfigFile()
        {
            return Path.Combine(GetLibraryFolder(), "PiNuxeoAgentConfig.xml");
        }

        public static string GetLibraryFolder()
        {
            // This is the folder of the loaded assembly, so the config file and any .eml copies
            // sit beside the DLL.
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        public static string ToJSON<T>( this T obj) where T : class
        {
            var serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(T));
            using (MemoryStream ms = new MemoryStream())
            {
                serializer.WriteObject(ms, obj);
                return Encoding.Default.GetString(ms.ToArray());
            }
        }


        /// <summary>
        /// Copies from the input's current position in 32 KB chunks until Read returns 0. Neither
        /// stream is rewound, so a caller that reads the input again must seek first.
        /// </summary>
        public static void CopyStream(Stream input, Stream output)
        {
            byte[] buffer = new byte[32768];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
            }
        }
    }
}
