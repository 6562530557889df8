/*
 * Models a screen-sharing session as a tree of data-contract objects and converts it to and from
 * text. InternalSessionBase holds InternalMemberBase entries, and each of those holds
 * ConnectionDataBase entries. ScreenSharingSerialization first deep-copies a session, writes the
 * copy as XML with DataContractSerializer, and percent-escapes the result.
 * GetInternalSessionObject reverses these steps in the opposite order: it unescapes the text,
 * reads the XML and checks the result's type. All setters are protected, so outside code gets
 * populated instances only through deserialization or subclasses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.Helper.ScreenSharing {
    [DataContract]
    public class ConnectionDataBase : IExtensibleDataObject {
        #region DataMembers
        [DataMember]
        public InternalMemberType Type { get; protected set; }

        [DataMember]
        public Guid ConnectionID { get; protected set; }
        #endregion DataMembers

        #region IExtensibleDataObject Members
        /// <summary>
        /// Holds XML elements the serializer could not map to a declared member, so they are
        /// written back out on the next serialization instead of being lost.
        /// </summary>
        public ExtensionDataObject ExtensionData {
            get;
            set;
        }
        #endregion IExtensibleDataObject Members

        #region Methods
        /// <summary>
        /// Copies the two value members, but the clone and the original share the same
        /// ExtensionData object.
        /// </summary>
        internal ConnectionDataBase Copy() {
            ConnectionDataBase clone = new ConnectionDataBase() {
                Type = this.Type,
                ConnectionID = this.ConnectionID,
                ExtensionData = this.ExtensionData,
            };

            return clone;
        }
        #endregion Methods
    }

    [DataContract]
    public class InternalMemberBase : IExtensibleDataObject {
        #region DataMembers
        [DataMember]
        public readonly List<ConnectionDataBase> ConnectionList = new List<ConnectionDataBase>();

        [DataMember]
        public string Name { get; protected set; }
        #endregion DataMembers

        #region IExtensibleDataObject Members
        public ExtensionDataObject ExtensionData {
            get;
            set;
        }
        #endregion IExtensibleDataObject Members

        #region Methods
        /// <summary>
        /// Builds a new list of per-connection copies, so adding, removing or replacing entries in
        /// the clone's list leaves the original list untouched.
        /// </summary>
        public InternalMemberBase Copy() {
            List<ConnectionDataBase> connectionList_clone = new List<ConnectionDataBase>();

            foreach (ConnectionDataBase connectionData in ConnectionList) {
                connectionList_clone.Add(connectionData.Copy());
            }

            InternalMemberBase clone = new InternalMemberBase() {
                Name = this.Name,
                ExtensionData = this.ExtensionData,
            };

            // ConnectionList is readonly and cannot be set in the initializer, so the copies are
            // appended to the list the new instance already created.
            clone.ConnectionList.AddRange(connectionList_clone);

            return clone;
        }
        #endregion Methods
    }

    [DataContract]
    public class InternalSessionBase : IExtensibleDataObject {
        #region DataMembers
        [DataMember]
        public readonly List<InternalMemberBase> MemberList = new List<InternalMemberBase>();

        [DataMember]
        public string ID { get; protected set; }

        [DataMember]
        public string LastChangeUtc { get; protected set; }
        #endregion DataMembers

        #region IExtensibleDataObject Members
        public ExtensionDataObject ExtensionData {
            get;
            set;
        }
        #endregion IExtensibleDataObject Members

        #region Methods
        /// <summary>
        /// Repeats the member-level pattern one level up: each member copy in turn copies its
        /// connections, giving a full tree copy apart from the shared ExtensionData references.
        /// </summary>
        internal InternalSessionBase Copy() {
            List<InternalMemberBase> memberList_clone = new List<InternalMemberBase>();

            foreach (InternalMemberBase member in this.MemberList) {
                memberList_clone.Add(member.Copy());
            }

            InternalSessionBase clone = new InternalSessionBase() {
                ID = this.ID,
                LastChangeUtc = this.LastChangeUtc,
                ExtensionData = this.ExtensionData
            };

            clone.MemberList.AddRange(memberList_clone);

            return clone;
        }
        #endregion Methods
    }

    public class ScreenSharingSerialization {
        #region Methods
        public static string GetInternalSessionXml(InternalSessionBase session) {
            if (session == null) {
                throw new ArgumentNullException("session");
            }
            try {
                DataContractSerializer dataContractSerializer = new DataContractSerializer(typeof(InternalSessionBase));
                StringBuilder stringBuilder = new StringBuilder();

                using (XmlWriter writer = XmlWriter.Create(stringBuilder)) {
                    // Only the copy is handed to the serializer, so the caller's session object is
                    // never passed to it.
                    dataContractSerializer.WriteObject(writer, session.Copy());
                    // The writer is disposed before the StringBuilder is read, so all buffered
                    // output is in the builder by then.
                    writer.Flush();
                }

                // Percent-escapes the XML, for example '<' becomes %3C and a space becomes %20,
                // giving a string made only of unreserved characters and escape sequences.
                return Uri.EscapeDataString(stringBuilder.ToString());
            }
            catch {
                throw;
            }
        }

        public static InternalSessionBase GetInternalSessionObject(string xml) {
            if (string.IsNullOrEmpty(xml)) {
                // Both null and empty input are reported as ArgumentNullException.
                throw new ArgumentNullException("xml");
            }
            try {
                // Expects text produced by GetInternalSessionXml; any literal '%' sequence in
                // unescaped input would be decoded here as well.
                string unescapedXml = Uri.UnescapeDataString(xml);
                object deserializedObject = null;
                DataContractSerializer dataContractSerializer = new DataContractSerializer(typeof(InternalSessionBase));

                using (StringReader stringReader = new StringReader(unescapedXml)) {
                    using (XmlReader xmlReader = XmlReader.Create(stringReader)) {
                        deserializedObject = dataContractSerializer.ReadObject(xmlReader);
                    }
                }

                if (deserializedObject == null) {
                    throw new ApplicationException("Could not deserialize the xml string!");
                }

                InternalSessionBase session = deserializedObject as InternalSessionBase;

                // ReadObject returns object, so the type is checked before the cast result is
                // returned.
                if (!(deserializedObject is InternalSessionBase)) {
                    throw new ApplicationException("Could not convert 'object' to 'InternalSessionBase'");
                }

                return session;
            }
            catch {
                throw;
            }
        }
        #endregion Methods
    }
}
