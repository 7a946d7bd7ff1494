/*
 * Holds the settings for one saved connection and reads or writes a list of them as XML in
 * Connections.xml, a path resolved against the current working directory. Password is excluded
 * from serialization, so only EncryptedPassword reaches the file. That value is protected with
 * Windows DPAPI under the current user scope, so only the same Windows user can turn it back into
 * the password.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using System.IO;

namespace MiviLin.CRMUpdater.CRM
{
    public class Connection
    {
        public string UserName { get; set; }
        public string Domain { get; set; }
        public string Server { get; set; }
        public string Instance { get; set; }
        public int Authentication { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public string Password { get; set; }
        /// <summary>
        /// Password must not be null when this is read, including during Save, because
        /// Encoding.UTF8.GetBytes throws on null.
        /// </summary>
        public string EncryptedPassword
        {
            get { return Convert.ToBase64String( ProtectedData.Protect( Encoding.UTF8.GetBytes( Password ), null, DataProtectionScope.CurrentUser ) ); }
            set
            {
                var bytes = Convert.FromBase64String( value );
                try
                {
                    Password = Encoding.UTF8.GetString( ProtectedData.Unprotect( bytes, null, DataProtectionScope.CurrentUser ) );
                }
                catch ( CryptographicException )
                {
                    // If the bytes cannot be unprotected, for example because another user wrote
                    // them, each byte becomes one character and that text is kept as the password.
                    Password = string.Join( "", ( from b in bytes select ( (char)b ).ToString() ).ToArray() );
                }
            }
        }
        public string Label { get; set; }
        public Connection( string label, string username, string password, string domain, string server, string instance, int authentication )
        {
            UserName = username;
            Password = password;
            Domain = domain;
            Server = server;
            Instance = instance;
            Authentication = authentication;
            Label = label;
        }

        /// <summary>
        /// XmlSerializer needs this parameterless constructor to create the items during Load.
        /// </summary>
        public Connection() { }

        public static List<Connection> Load()
        {
            // A missing file gives an empty list, but any other read or XML error propagates.
            try
            {
                var xs = new XmlSerializer(typeof(List<Connection>));
                using ( var reader = System.Xml.XmlReader.Create( "Connections.xml" ) )
                {
                    return (List<Connection>)xs.Deserialize( reader );
                }
            }
            catch ( FileNotFoundException ) { return new List<Connection>(); }
        }
        public static void Save( List<Connection> connections )
        {
            var xs = new XmlSerializer( typeof( List<Connection> ) );
            using ( var writer = System.Xml.XmlWriter.Create( "Connections.xml" ) )
            {
                xs.Serialize( writer, connections );
            }
        }
    }
}
