/*
 * Represents a user by name and an optional security identifier, and writes it to a binary stream
 * or an XML tree. CurrentUser builds the process user once and caches it. On Windows it takes the
 * name and SID from the current Windows identity; elsewhere it takes only the environment user
 * name and leaves the SID unset.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Xml;

namespace PrilaLix
{
    public class User
    {
        /// <summary>
        /// Cache behind CurrentUser; once set, it is reused for the rest of the process.
        /// </summary>
        private static User currentUser;

        public string UserName { get; set; }
        public string Email { get; set; }
        private string sid;

        public static User CurrentUser
        {
            get
            {
                if (currentUser == null)
                {
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        currentUser = new User(WindowsIdentity.GetCurrent());
                    }
                    else
                    {
                        currentUser = new User(Environment.UserName);
                    }
                }
                return currentUser;
            }
        }

        public User()
        {
        }

        public User(string username) : this()
        {
            UserName = username;
        }

        public User(string username, string sid)
        {
            UserName = username;
            this.sid = sid;
        }

        /// <summary>
        /// Takes the name through the string constructor, then stores the string form of the
        /// identity's SID.
        /// </summary>
        public User(WindowsIdentity windowsIdentity) : this(windowsIdentity.Name)
        {
            sid = windowsIdentity.User.ToString();
        }

        /// <summary>
        /// Writes UserName and then sid as length-prefixed strings, and ReadFromFile must read them
        /// in the same order. A null sid is written as an empty string, so it comes back as ""
        /// rather than null. UserName must not be null, because BinaryWriter.Write(string) rejects
        /// null.
        /// </summary>
        public void WriteToFile(BinaryWriter bw)
        {
            bw.Write(UserName);
            bw.Write(sid ?? "");
        }

        /// <summary>
        /// Overwrites both fields from the stream, expecting the two-string layout that WriteToFile
        /// produces.
        /// </summary>
        public void ReadFromFile(BinaryReader br)
        {
            UserName = br.ReadString();
            sid = br.ReadString();
        }

        /// <summary>
        /// Appends a user element with name and sid children under parentNode. The elements are
        /// created by xmlDocument, so parentNode must belong to that same document.
        /// </summary>
        public void ToXML(XmlDocument xmlDocument, XmlNode parentNode)
        {
            var userNode = xmlDocument.CreateElement("user");

            XmlNode node = xmlDocument.CreateElement("name");
            node.InnerText = UserName;
            userNode.AppendChild(node);

            node = xmlDocument.CreateElement("sid");
            node.InnerText = sid;
            userNode.AppendChild(node);

            parentNode.AppendChild(userNode);
        }
    }
}
