/*
 * Helpers for WCF messaging and workflow activities: they copy and render WCF messages, map
 * message versions between names, enum values and SOAP envelope XML, and read namespace
 * declarations and the first Receive activity's contract name from XAML. They also format
 * collections as text, fill configuration sections from XML text through reflection, and load WSDL
 * metadata from a file or a metadata exchange endpoint into a WsdlImporter. A WCF Message can be
 * read only once, so the message helpers go through a MessageBuffer whenever a message must be
 * read and still be usable. The classes share no state, and every member is static except the two
 * data classes.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Activities;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Text;
using System.Xaml;
using System.Xml;
using System.Xml.Linq;

namespace WelvaLix.Activities.DynamicSend
{
    #region class Person
    /// <summary>
    /// DataContractSerializer serializes only the two properties marked DataMember; both backing
    /// strings start as null.
    /// </summary>
    [DataContract]
    public class Person
    {
        public Person()
        {
        }
        private string firstName;
        [DataMember]
        public string FirstName
        {
            get { return this.firstName; }
            set { this.firstName = value; }
        }
        private string lastName;
        [DataMember]
        public string LastName
        {
            get { return this.lastName; }
            set { this.lastName = value; }
        }
    }
    #endregion

    #region class SelectEventArgs
    /// <summary>
    /// Event data made only of settable values; no setter checks its input, and every property
    /// stays null until it is assigned.
    /// </summary>
    public class SelectEventArgs : EventArgs
    {
        public SelectEventArgs()
        {
        }
        private string name;
        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        private string topic;
        public string Topic
        {
            get { return this.topic; }
            set { this.topic = value; }
        }

        private string key;
        public string Key
        {
            get { return this.key; }
            set { this.key = value; }
        }

        private string contract;
        public string Contract
        {
            get { return this.contract; }
            set { this.contract = value; }
        }

        private string operation;
        public string Operation
        {
            get { return this.operation; }
            set { this.operation = value; }
        }

        private string schema;
        public string Schema
        {
            get { return this.schema; }
            set { this.schema = value; }
        }

        private string message;
        public string Message
        {
            get { return this.message; }
            set { this.message = value; }
        }

        private object tag;
        public object Tag
        {
            get { return this.tag; }
            set { this.tag = value; }
        }
    }
    #endregion

    #region class MessageHelper
    public class MessageHelper
    {
        /// <summary>
        /// Returns the message as an indented XML document, declaration included; it writes a fresh
        /// message made from a buffered copy, because creating that copy reads the message passed
        /// in.
        /// </summary>
        public static string ToString(Message message)
        {
            StringWriter writer = new StringWriter();
            // int.MaxValue as the buffer limit means no size cap, so a large body is held in
            // memory in full.
            using (MessageBuffer buffer = message.CreateBufferedCopy(int.MaxValue))
            {
                using (XmlTextWriter xmltext = new XmlTextWriter(writer) { Formatting = Formatting.Indented })
                using (XmlDictionaryWriter xmlDictWrite = XmlDictionaryWriter.CreateDictionaryWriter(xmltext))
                {
                    // WriteStartDocument puts the XML declaration ahead of the envelope.
                    xmlDictWrite.WriteStartDocument();
                    buffer.CreateMessage().WriteMessage(xmlDictWrite);
                    xmlDictWrite.WriteEndDocument();
                    // Flush pushes buffered output into the StringWriter; disposing the XML
                    // writers closes it, but its ToString still returns the text already written.
                    xmlDictWrite.Flush();
                    message = buffer.CreateMessage();
                }
            }

            return writer.ToString();
        }

        /// <summary>
        /// Serializes a new message from the buffer into a UTF-8 memory stream and loads it back as
        /// an XElement whose root is the envelope; the buffer can still make further messages
        /// afterwards.
        /// </summary>
        public static XElement ToXml(MessageBuffer buffer)
        {
            using (MemoryStream ms = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(ms, Encoding.UTF8))
            using (XmlDictionaryWriter tmpWriter = XmlDictionaryWriter.CreateDictionaryWriter(writer))
            {
                tmpWriter.WriteStartDocument();
                buffer.CreateMessage().WriteMessage(tmpWriter);
                tmpWriter.WriteEndDocument();
                tmpWriter.Flush();
                // The stream must be rewound after writing, or XElement.Load would start reading
                // at its end.
                ms.Position = 0;
                return XElement.Load(ms);
            }
        }

        /// <summary>
        /// Parses the text from Message.ToString, so it works only when that text is well-formed
        /// XML; ToXml(MessageBuffer) goes through an XML writer instead.
        /// </summary>
        public static XElement ToXml(Message message)
        {
            return XElement.Parse(message.ToString());
        }

        /// <summary>
        /// Buffers the message, replaces the caller's variable with one new message and returns a
        /// second one, so both sides hold a readable message.
        /// </summary>
        public static Message Copy(ref Message message)
        {
            // A null input returns null and leaves the caller's variable untouched.
            if (message == null) return null;

            var b = message.CreateBufferedCopy(int.MaxValue);
            try
            {
                message = b.CreateMessage();
                return b.CreateMessage();
            }
            finally
            {
                // The buffer is closed in finally, so this also happens when CreateMessage throws.
                b.Close();
            }
        }

        public static Message Copy(MessageBuffer buffer)
        {
            // Every call yields a separate readable message; the buffer is not closed and stays
            // with the caller.
            return buffer == null ? null : buffer.CreateMessage();
        }
    }
    #endregion

    #region class LibHelper
    public class LibHelper
    {
        #region static MessageVersion
        /// <summary>
        /// Goes through the enum name, so an option that has no matching string case, such as
        /// Unknown, throws ArgumentException.
        /// </summary>
        public static System.ServiceModel.Channels.MessageVersion MessageVersion(MessageVersionOption version)
        {
            return MessageVersion(version.ToString());
        }

        /// <summary>
        /// Tests the version against WCF's static instances in a fixed order and returns the first
        /// match; null gives Unknown, and anything else that matches none throws.
        /// </summary>
        public static MessageVersionOption MessageVersion(System.ServiceModel.Channels.MessageVersion version)
        {
            if (version == null) return MessageVersionOption.Unknown;
            if (version == System.ServiceModel.Channels.MessageVersion.Soap11WSAddressing10) return MessageVersionOption.Soap11WSAddressing10;
            if (version == System.ServiceModel.Channels.MessageVersion.Soap12WSAddressing10) return MessageVersionOption.Soap12WSAddressing10;
            if (version == System.ServiceModel.Channels.MessageVersion.Soap11WSAddressingAugust2004) return MessageVersionOption.Soap11WSAddressingAugust2004;
            if (version == System.ServiceModel.Channels.MessageVersion.Soap12WSAddressingAugust2004) return MessageVersionOption.Soap12WSAddressingAugust2004;
            if (version == System.ServiceModel.Channels.MessageVersion.Soap11) return MessageVersionOption.Soap11;
            if (version == System.ServiceModel.Channels.MessageVersion.Soap12) return MessageVersionOption.Soap12;
            if (version == System.ServiceModel.Channels.MessageVersion.None) return MessageVersionOption.None;
            if (version == System.ServiceModel.Channels.MessageVersion.Default) return MessageVersionOption.Default;

            throw new ArgumentException("version");
        }

        /// <summary>
        /// Matching is exact and case-sensitive: "soap11" throws, and a null string falls to the
        /// default case and throws too.
        /// </summary>
        public static System.ServiceModel.Channels.MessageVersion MessageVersion(string version)
        {
            switch (version)
            {
                case "Soap11WSAddressing10": return System.ServiceModel.Channels.MessageVersion.Soap11WSAddressing10;
                case "Soap12WSAddressing10": return System.ServiceModel.Channels.MessageVersion.Soap12WSAddressing10;
                case "Soap11WSAddressingAugust2004": return System.ServiceModel.Channels.MessageVersion.Soap11WSAddressingAugust2004;
                case "Soap12WSAddressingAugust2004": return System.ServiceModel.Channels.MessageVersion.Soap12WSAddressingAugust2004;
                case "Soap11": return System.ServiceModel.Channels.MessageVersion.Soap11;
                case "Soap12": return System.ServiceModel.Channels.MessageVersion.Soap12;
                case "None": return System.ServiceModel.Channels.MessageVersion.None;
                case "Default": return System.ServiceModel.Channels.MessageVersion.Default;
                default:
                    throw new ArgumentException("version");
            }
        }

        /// <summary>
        /// A null or empty string gives null; malformed XML makes XElement.Parse throw.
        /// </summary>
        public static System.ServiceModel.Channels.MessageVersion GetMessageVersion(string xmltext)
        {
            if (string.IsNullOrEmpty(xmltext)) return null;

            XElement xml = XElement.Parse(xmltext);
            return GetMessageVersion(xml);
        }

        /// <summary>
        /// Uses the first Envelope element anywhere in the tree and the first Action below it,
        /// matching both by local name only, and builds the version from their two namespaces. For
        /// example, a SOAP 1.2 envelope with an Action in the 2005/08 addressing namespace gives
        /// Soap12 with WSAddressing10. A missing Action, an empty namespace or an unknown one
        /// returns null, so an envelope without addressing headers yields null.
        /// </summary>
        public static System.ServiceModel.Channels.MessageVersion GetMessageVersion(XElement root)
        {
            XElement xEnvelope = root.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName == "Envelope");
            if (xEnvelope != null)
            {
                var envelopeNS = xEnvelope.Name.NamespaceName;
                XElement xAction = xEnvelope.Descendants().FirstOrDefault(e => e.Name.LocalName == "Action");
                if (xAction != null)
                {
                    var addressingNS = xAction.Name.NamespaceName;
                    if (!string.IsNullOrEmpty(envelopeNS) && !string.IsNullOrEmpty(addressingNS))
                    {
                        EnvelopeVersion envelopeVersion = null;
                        if (envelopeNS == "http://schemas.xmlsoap.org/soap/envelope/")
                            envelopeVersion = EnvelopeVersion.Soap11;
                        else if (envelopeNS == "http://www.w3.org/2003/05/soap-envelope")
                            envelopeVersion = EnvelopeVersion.Soap12;
                        else if (envelopeNS == "http://schemas.microsoft.com/ws/2005/05/envelope/none")
                            envelopeVersion = EnvelopeVersion.None;

                        if (envelopeVersion != null)
                        {
                            AddressingVersion addressingVersion = null;
                            if (addressingNS == "http://www.w3.org/2005/08/addressing")
                                addressingVersion = AddressingVersion.WSAddressing10;
                            else if (addressingNS == "http://schemas.xmlsoap.org/ws/2004/08/addressing")
                                addressingVersion = AddressingVersion.WSAddressingAugust2004;
                            else if (addressingNS == "http://schemas.microsoft.com/ws/2005/05/addressing/none")
                                addressingVersion = AddressingVersion.None;

                            if (addressingVersion != null)
                            {
                                return System.ServiceModel.Channels.MessageVersion.CreateVersion(envelopeVersion, addressingVersion);
                            }
                        }
                    }
                }
            }
            return null;
        }
        #endregion

        #region static GetNamespaces
        /// <summary>
        /// Collects each namespace declaration in the XAML as prefix to namespace; Dictionary.Add
        /// throws when the same prefix is declared twice, even on different elements.
        /// </summary>
        public static Dictionary<string, string> GetNamespaces(string xaml)
        {
            var nss = new Dictionary<string, string>();
            using (XmlReader xr = XmlReader.Create(new StringReader(xaml)))
            {
                XamlXmlReader xxr = new XamlXmlReader(xr);
                while (xxr.Read())
                {
                    if (xxr.Namespace == null)
                        continue;

                    nss.Add(xxr.Namespace.Prefix, xxr.Namespace.Namespace);
                }
            }
            return nss;
        }
        #endregion

        #region static GetContractName
        /// <summary>
        /// Reads the XAML nodes, storing namespace declarations until the first Receive activity,
        /// then scans ahead to its ServiceContractName member. Only that first Receive is used. A
        /// prefix that is not declared before it makes the dictionary lookup throw
        /// KeyNotFoundException.
        /// </summary>
        public static XName GetContractName(string xaml)
        {
            string ccName = null;
            var nss = new Dictionary<string, string>();
            var sr = new StringReader(xaml);
            using (XmlReader xr = XmlReader.Create(sr))
            {
                XamlXmlReader xxr = new XamlXmlReader(xr);
                while (xxr.Read())
                {
                    if (xxr.Namespace != null)
                    {
                        nss.Add(xxr.Namespace.Prefix, xxr.Namespace.Namespace);
                        continue;
                    }

                    if (xxr.Type != null && xxr.Type.UnderlyingType == typeof(Receive))
                    {
                        // If ServiceContractName never appears, this loop reads to the end and the
                        // method returns null.
                        while (xxr.Read())
                        {
                            if (xxr.Member != null && xxr.Member.Name == "ServiceContractName")
                            {
                                // Moves to the node after the member start; the name is taken only
                                // when that node is a value, otherwise it stays null.
                                xxr.Read();
                                if (xxr.NodeType == XamlNodeType.Value && xxr.Value != null)
                                    ccName = (string)xxr.Value;
                                break;
                            }
                        }
                        break;
                    }
                }
            }
            if (string.IsNullOrEmpty(ccName)) return null;

            // receive.ServiceContractName should look like {contractnamespace}contractname
            string[] segments = ccName.Split(new char[] { ':' }, 2);
            return XName.Get(segments.Count() == 2 && !ccName.StartsWith("{") ? "{" + nss[segments[0]] + "}" + segments[1] : ccName);
        }
        #endregion

        #region static ToString
        /// <summary>
        /// Each pair is written with KeyValuePair.ToString and separated by a space, so {a:1, b:2}
        /// gives "{[a, 1] [b, 2]}"; a null or empty dictionary gives "{}".
        /// </summary>
        public static string ToString<T>(Dictionary<string, T> dic)
        {
            StringBuilder sb = new StringBuilder("{");
            if (dic != null && dic.Count > 0)
            {
                foreach (KeyValuePair<string, T> kv in dic)
                {
                    sb.AppendFormat("{0} ", kv.ToString());
                }
            }
            // Trimming removes the separator after the last entry before the closing brace is
            // added.
            return sb.ToString().TrimEnd(new char[] { ' ', ',' }) + "}";
        }
        /// <summary>
        /// Each outer key is written with its inner dictionary formatted by the overload above, so
        /// {a:{x:1}} gives "{{a, {[x, 1]}}}".
        /// </summary>
        public static string ToString<T>(Dictionary<string, Dictionary<string, T>> dic)
        {
            StringBuilder sb = new StringBuilder("{");
            if (dic != null && dic.Count > 0)
            {
                foreach (var kv in dic)
                {
                    sb.AppendFormat("{{{0}, {1}}}, ", kv.Key, ToString(kv.Value));
                }
            }
            return sb.ToString().TrimEnd(new char[] { ' ', ',' }) + "}";
        }

        /// <summary>
        /// Elements are joined with ", " through their own ToString, so a null element makes this
        /// throw NullReferenceException.
        /// </summary>
        public static string ToString<T>(List<T> list)
        {
            StringBuilder sb = new StringBuilder("{");
            if (list != null && list.Count > 0)
            {
                foreach (T l in list)
                {
                    sb.AppendFormat("{0}, ", l.ToString());
                }
            }
            return sb.ToString().TrimEnd(new char[] { ' ', ',' }) + "}";
        }
        /// <summary>
        /// Each dictionary is formatted by the first overload, so a list of two gives "{{[a, 1]},
        /// {[b, 2]}}".
        /// </summary>
        public static string ToString<T>(List<Dictionary<string, T>> list)
        {
            StringBuilder sb = new StringBuilder("{");
            if (list != null && list.Count > 0)
            {
                foreach (var l in list)
                {
                    sb.AppendFormat("{0}, ", ToString(l));
                }
            }
            return sb.ToString().TrimEnd(new char[] { ' ', ',' }) + "}";
        }
        #endregion

        /// <summary>
        /// Creates T with its parameterless constructor and runs ConfigurationSection's non-public
        /// DeserializeSection on the XML text, so T must derive from ConfigurationSection or the
        /// invoke fails and is rethrown below.
        /// </summary>
        public static T DeserializeSection<T>(string config) where T : class
        {
            var section = Activator.CreateInstance(typeof(T)) as T;
            // Mono's sections read their context from a Configuration property (.NET Framework has none).
            var configuration = typeof(T).GetProperty("Configuration", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // The section receives the running executable's configuration when the property
            // exists.
            if (configuration != null) configuration.SetValue(section, ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None));
            ASCIIEncoding ascii = new ASCIIEncoding();
            // ASCII encoding turns any non-ASCII character into '?'; only leading CR, LF and
            // spaces are trimmed, so leading tabs remain.
            byte[] bytes = ascii.GetBytes(config.TrimStart(new char[] { '\r', '\n', ' ' }));
            XmlReaderSettings xrs = new XmlReaderSettings();
            // Fragment conformance lets the reader accept the section element on its own, without
            // a full document.
            xrs.ConformanceLevel = ConformanceLevel.Fragment;
            using (MemoryStream ms = new MemoryStream(bytes))
            using (XmlReader xr = XmlReader.Create(ms, xrs))
            {
                try
                {
                    Type sectionType = typeof(ConfigurationSection);
                    var m = sectionType.GetMethod("DeserializeSection", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    // Reflection wraps exceptions thrown inside the method in a
                    // TargetInvocationException, which is why the handler below reports the inner
                    // message.
                    m.Invoke(section, new object[] { xr });
                }
                catch (Exception e)
                {
                    // Only the message text is kept in a plain Exception, so the original
                    // exception type and stack trace are lost.
                    throw new Exception(string.Format("DeserializeSection<{0}> failed, {1}", section.ToString(), e.InnerException == null ? e.Message : e.InnerException.Message));
                }
            }
            return section;
        }
    }
    #endregion

    #region class WsdlHelper
    public class WsdlHelper
    {
        /// <summary>
        /// A file URI is read locally as a serialized MetadataSet; any other URI is fetched through
        /// a metadata exchange client whose binding depends on the scheme, and the result becomes a
        /// WsdlImporter.
        /// </summary>
        public static WsdlImporter GetWsdlMetadata(string url)
        {
            MetadataSet metadataSet = null;
            MetadataExchangeClientMode clientMode = MetadataExchangeClientMode.MetadataExchange;
            // Cap in bytes on the size of the metadata response the client will accept.
            int maxReceivedMessageSize = 3000000;
            Uri metadataUri = new Uri(url);
            // An absolute local path such as C:\svc.wsdl also parses as a file URI, whose LocalPath
            // is the path, as it is for a file:/// URL.
            if (metadataUri.Scheme == "file")
            {
                // A missing file throws a plain Exception instead of FileNotFoundException.
                if (File.Exists(metadataUri.LocalPath))
                {
                    using (var ms = new MemoryStream(File.ReadAllBytes(metadataUri.LocalPath)))
                    using (var xr = XmlReader.Create(ms))
                    {
                        metadataSet = MetadataSet.ReadFrom(xr);
                    }
                }
                else
                    throw new Exception("File doesn't exist");
            }
            else
            {
                Binding binding = null;
                // Schemes are compared case-insensitively; any scheme other than these four throws
                // before a client is created.
                if (string.Compare(metadataUri.Scheme, "http", StringComparison.OrdinalIgnoreCase) == 0)
                    binding = MetadataExchangeBindings.CreateMexHttpBinding();
                else if (string.Compare(metadataUri.Scheme, "https", StringComparison.OrdinalIgnoreCase) == 0)
                    binding = MetadataExchangeBindings.CreateMexHttpsBinding();
                else if (string.Compare(metadataUri.Scheme, "net.tcp", StringComparison.OrdinalIgnoreCase) == 0)
                    binding = MetadataExchangeBindings.CreateMexTcpBinding();
                else if (string.Compare(metadataUri.Scheme, "net.pipe", StringComparison.OrdinalIgnoreCase) == 0)
                    binding = MetadataExchangeBindings.CreateMexNamedPipeBinding();
                else
                    throw new Exception(string.Format("Not supported schema '{0}' for metadata exchange", metadataUri.Scheme));

                // A WSHttpBinding gets the size cap and switches the client to HTTP GET; a
                // CustomBinding gets the cap on its transport element, and any other binding keeps
                // its default limit.
                if (binding is WSHttpBinding)
                {
                    (binding as WSHttpBinding).MaxReceivedMessageSize = maxReceivedMessageSize;
                    clientMode = MetadataExchangeClientMode.HttpGet;
                }
                else if (binding is CustomBinding)
                    (binding as CustomBinding).Elements.Find<TransportBindingElement>().MaxReceivedMessageSize = maxReceivedMessageSize;

                if (binding != null)
                {
                    MetadataExchangeClient mexClient = new MetadataExchangeClient(binding);
                    // With reference resolution on, the client also downloads documents that the
                    // first response refers to.
                    mexClient.ResolveMetadataReferences = true;
                    metadataSet = mexClient.GetMetadata(metadataUri, clientMode);
                }
                else
                    throw new Exception("Not supported binding for metadata exchange");
            }
            if (metadataSet != null)
            {
                return new WsdlImporter(metadataSet);
            }
            throw new Exception("Cannot read metadaset");
        }
    }
    #endregion
}
