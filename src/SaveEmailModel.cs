/*
 * Data contracts for the JSON exchanged with the save service. A request holds string maps for
 * parameters and context, and the outer response carries a value that is itself JSON. That value
 * is parsed into SaveEmailResult. JsonDictionary lets the maps serialize as plain JSON objects.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace LORLARIA.PiNuxeoAgent
{
    /// <summary>
    /// Implementing ISerializable makes DataContractJsonSerializer write each entry as a member
    /// named key.ToString(), so a map holding textFormat becomes {"textFormat":"BASE64"} rather
    /// than a list of key/value pairs.
    /// </summary>
    [Serializable]
    public class JsonDictionary<K, V> : ISerializable
    {
        private Dictionary<K, V> dict = new Dictionary<K, V>();

        public JsonDictionary() { }
        /// <summary>
        /// Deserialization always throws, so this type can be written but never read back.
        /// </summary>
        protected JsonDictionary(SerializationInfo info, StreamingContext context)
        {
            throw new NotSupportedException();
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            foreach (K key in dict.Keys)
            {
                info.AddValue(key.ToString(), dict[key]);
            }
        }
        /// <summary>
        /// Adding a key that already exists throws ArgumentException, while the indexer setter
        /// replaces the value instead.
        /// </summary>
        public void Add(K key, V value)
        {
            dict.Add(key, value);
        }

        public V this[K index] {
            get {
                return dict[index];
            }
            set {
                dict[index] = value;
            }
        }
    }

    [System.Runtime.Serialization.DataContract]
    public class SaveEmailRequest
    {
        public SaveEmailRequest()
        {
            // PostData fills only Params, so Context stays empty and serializes as {}.
            this.Params = new JsonDictionary<string, string>();
            this.Context = new JsonDictionary<string, string>();
        }

        [System.Runtime.Serialization.DataMember(Name = "params")]
        public JsonDictionary<string, string> Params { get; set; }
        
        [System.Runtime.Serialization.DataMember(Name = "context")]
        public JsonDictionary<string, string> Context { get; set; }
    }

    [System.Runtime.Serialization.DataContract]
    public class SaveEmailResponse
    {
        [System.Runtime.Serialization.DataMember(Name = "value")]
        public string ResultJson { get; set; }
    }

    [System.Runtime.Serialization.DataContract]
    public class SaveEmailResult
    {
        [DataMember(Name = "amendedSubjectLine")]
        public string AmendedSubjectLine { get; set; }
        [DataMember(Name = "messageId")]
        public string MessageId { get; set; }
        [DataMember(Name = "result")]
        public string Result { get; set; }
        [DataMember(Name = "saved")]
        public Boolean Saved { get; set; }
        [DataMember(Name = "savedMessage")]
        public string[] SavedMessage { get; set; }
    }
}
