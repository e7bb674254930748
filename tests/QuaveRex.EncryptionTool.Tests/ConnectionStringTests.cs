/*
 * Checks that GetConnectionString picks its form from the port and the trust flag, using plain
 * settings built by SettingsFile.Xml and read back with XmlSerializer as the tool reads them.
 */
using System.IO;
using System.Xml.Serialization;
using Xunit;

namespace QuaveRex.EncryptionTool.Tests
{
    public class ConnectionStringTests
    {
        /// <summary>
        /// Port 0 leaves Data Source as the bare host with a SQL login, while port 1433 with trust
        /// adds ",1433" and DBMSSOCN and puts Integrated Security=SSPI in place of User ID and
        /// Password.
        /// </summary>
        [Theory]
        [InlineData(0, false, "Data Source=db01;Initial Catalog=Main;MultipleActiveResultSets=True;Min Pool Size=10;Max Pool Size=500;Pooling=True;User ID=sa;Password=secret")]
        [InlineData(1433, true, "Data Source=db01,1433;Network Library=DBMSSOCN;Initial Catalog=Main;MultipleActiveResultSets=True;Min Pool Size=10;Max Pool Size=500;Pooling=True;Integrated Security=SSPI")]
        public void PortAndAuthenticationChooseTheForm(int port, bool trusted, string expected)
        {
            string xml = SettingsFile.Xml("sa", "secret", "db01", port, trusted, false);
            var settings = (ConnectionSettings)new XmlSerializer(typeof(ConnectionSettings)).Deserialize(new StringReader(xml));

            Assert.Equal(expected, settings.GetConnectionString());
        }
    }
}
