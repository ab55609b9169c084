/*
 * Records one audit event: a reason, a timestamp and the User behind it. It can be written to a
 * binary stream and read back in the same field order, or appended to an XML document as an event
 * element.
 */
using System;
using System.Xml;
using System.IO;

namespace PrilaLix
{
    [Serializable]
    public class AuditItem
    {
        public AuditItem()
        {
        }

        public AuditItem(string auditReason, DateTime timestamp, User user)
        {
            this.AuditReason = auditReason;
            this.TimeStamp = timestamp;
            this.User = user;
        }

        public string AuditReason { get; private set; }
        public DateTime TimeStamp { get; private set; }
        public User User { get; private set; }

        /// <summary>
        /// The field order here must match ReadFromFile: the reason as a length-prefixed string,
        /// the ticks as an Int64, then the User's own fields.
        /// </summary>
        public void WriteToFile(BinaryWriter bw)
        {
            bw.Write(this.AuditReason);
            bw.Write(this.TimeStamp.Ticks);
            this.User.WriteToFile(bw);
        }

        public void ReadFromFile(BinaryReader br)
        {
            this.AuditReason = br.ReadString();
            long ticks = br.ReadInt64();
            // Only ticks are stored, so the timestamp read back always has
            // DateTimeKind.Unspecified.
            this.TimeStamp = new DateTime(ticks);
            this.User = new User();
            this.User.ReadFromFile(br);
        }

        public void ToXML(XmlDocument xmlDocument, XmlNode parentNode)
        {
            XmlNode child = xmlDocument.CreateElement("event");

            XmlAttribute attrib = xmlDocument.CreateAttribute("time");
            // Ticks are written in the same form as the binary file, not as a formatted date.
            attrib.InnerText = this.TimeStamp.Ticks.ToString();
            child.Attributes.Append(attrib);

            XmlNode reason = xmlDocument.CreateElement("reason");
            reason.InnerText = this.AuditReason;
            child.AppendChild(reason);

            this.User.ToXML(xmlDocument, child);

            parentNode.AppendChild(child);
        }
    }
}
