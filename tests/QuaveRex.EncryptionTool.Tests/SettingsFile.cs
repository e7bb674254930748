/*
 * Test helper for the file the tool and the loader share. Path points to ConnectionSettings.config
 * in the application data directory. PassPhrase takes the private phrase out of ConnectionSettings
 * by reflection, so tests encrypt and decrypt exactly as the tool does. Xml builds file content
 * and Read parses what is on disk.
 */
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace QuaveRex.EncryptionTool.Tests
{
    /// <summary>
    /// The settings file that the tool and the loader share, and settings written as it holds them.
    /// </summary>
    public static class SettingsFile
    {
        public static readonly string Path = System.IO.Path.Combine(Paths.ApplicationDataDirectory, "ConnectionSettings.config");

        /// <summary>
        /// If the field is renamed, GetField returns null and the static initializer throws,
        /// failing every test that touches this class.
        /// </summary>
        public static readonly string PassPhrase = (string)typeof(ConnectionSettings)
            .GetField("_encryptionPassPhrase", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        public static string Xml(string userName, string password, string host, int port, bool trusted, bool encrypted)
        {
            // Only these three values are encrypted; InitialCatalog is always the plain "Main".
            if (encrypted)
            {
                userName = Encryption.Encrypt(userName, PassPhrase);
                password = Encryption.Encrypt(password, PassPhrase);
                host = Encryption.Encrypt(host, PassPhrase);
            }

            // Booleans are lower-cased because XmlSerializer accepts "true" and "false" but
            // rejects "True" and "False".
            return "<?xml version=\"1.0\"?><ConnectionSettings>" +
                "<UserName>" + userName + "</UserName><Password>" + password + "</Password>" +
                "<InitialCatalog>Main</InitialCatalog><DatabasePort>" + port + "</DatabasePort>" +
                "<DatabaseHost>" + host + "</DatabaseHost><TrustedAuthentication>" + trusted.ToString().ToLower() + "</TrustedAuthentication>" +
                "<Encrypted>" + encrypted.ToString().ToLower() + "</Encrypted></ConnectionSettings>";
        }

        public static ConnectionSettings Read()
        {
            // The stream is disposed before returning, so the file is not held open when the next
            // test runs the tool.
            using (var stream = File.OpenRead(Path))
            {
                return (ConnectionSettings)new XmlSerializer(typeof(ConnectionSettings)).Deserialize(stream);
            }
        }
    }
}
