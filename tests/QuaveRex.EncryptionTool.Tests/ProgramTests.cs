/*
 * Drives the built tool end to end: each test writes a settings file through SettingsFile, runs
 * the tool with a chosen site list and standard input, then checks the printed message and the
 * file it leaves behind. xunit builds a fresh instance for each test, so the constructor saves the
 * file's bytes and Dispose restores them, or deletes the file if none existed. The last test
 * instead loads the settings inside this process to check the loader.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

namespace QuaveRex.EncryptionTool.Tests
{
    /// <summary>
    /// Runs the built tool under mono as a user does. These tests share the settings file, so they
    /// stay in this one class, which xunit never runs in parallel, and each puts back what was there.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The tool needs both names; the row with WebManager alone expects "Unable to detect web
        /// services!".
        /// </summary>
        private const string BothSites = "WebManager,WebComServer";

        /// <summary>
        /// Null when no settings file existed, which tells Dispose to delete rather than restore.
        /// </summary>
        private byte[] _savedFile;

        public ProgramTests()
        {
            if (File.Exists(SettingsFile.Path))
            {
                _savedFile = File.ReadAllBytes(SettingsFile.Path);
            }
        }

        public void Dispose()
        {
            if (_savedFile != null)
            {
                File.WriteAllBytes(SettingsFile.Path, _savedFile);
            }
            else
            {
                File.Delete(SettingsFile.Path);
            }
        }

        /// <summary>
        /// Gives back everything the tool printed; input is sent as one line and standard input is
        /// then closed, so any further read by the tool gets end of input instead of waiting.
        /// </summary>
        private static string Run(string sites, string input, bool withoutRights = false)
        {
            //  xunit may run a shadow copy of the tests, so the tool is taken from the output folder.
            //  Without rights it runs as nobody, who may read the settings file but not write it.
            string tool = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QuaveRex.EncryptionTool.exe");
            // setpriv drops to user and group 65534 with no extra groups and then starts mono; the
            // quotes keep a tool path with spaces as one argument.
            var startInfo = new ProcessStartInfo(withoutRights ? "setpriv" : "mono",
                (withoutRights ? "--reuid=65534 --regid=65534 --clear-groups mono " : "") + "\"" + tool + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // ServerManager splits this comma-separated list, so sites decides which web sites the
            // tool finds.
            startInfo.EnvironmentVariables["IIS_SITES"] = sites;

            using (var process = Process.Start(startInfo))
            {
                process.StandardInput.WriteLine(input);
                process.StandardInput.Close();
                // Output is read to the end before waiting, so a full pipe cannot block the tool
                // while the test waits for it to exit.
                string output = process.StandardOutput.ReadToEnd();
                // Bounds the run at 60 seconds; a hung tool fails the test instead of stalling the
                // run.
                Assert.True(process.WaitForExit(60000));
                return output;
            }
        }

        [Fact]
        public void EncryptsAPlainFile()
        {
            File.WriteAllText(SettingsFile.Path, SettingsFile.Xml("sa", "secret", "db01", 1433, false, false));

            // Encrypting asks for nothing, so empty input is enough.
            Assert.Contains("Succesfully encrypted file!", Run(BothSites, ""));

            ConnectionSettings settings = SettingsFile.Read();
            Assert.True(settings.Encrypted);
            // Only UserName, Password and DatabaseHost are encrypted; InitialCatalog and the port
            // must stay readable.
            Assert.NotEqual("sa", settings.UserName);
            Assert.Equal("sa", Encryption.Decrypt(settings.UserName, SettingsFile.PassPhrase));
            Assert.Equal("secret", Encryption.Decrypt(settings.Password, SettingsFile.PassPhrase));
            Assert.Equal("db01", Encryption.Decrypt(settings.DatabaseHost, SettingsFile.PassPhrase));
            Assert.Equal("Main", settings.InitialCatalog);
            Assert.Equal(1433, settings.DatabasePort);
        }

        [Fact]
        public void DecryptsAfterTheRightPassword()
        {
            File.WriteAllText(SettingsFile.Path, SettingsFile.Xml("sa", "secret", "db01", 1433, false, true));

            // Decrypting reads a password, and "secret" matches the stored Password.
            Assert.Contains("Succesfully decrypted file!", Run(BothSites, "secret"));

            ConnectionSettings settings = SettingsFile.Read();
            Assert.False(settings.Encrypted);
            Assert.Equal("sa", settings.UserName);
            Assert.Equal("secret", settings.Password);
            Assert.Equal("db01", settings.DatabaseHost);
        }

        /// <summary>
        /// The rows are a missing site, a wrong password, and a user without write rights once for
        /// encrypting and once for decrypting.
        /// </summary>
        [Theory]
        [InlineData("WebManager", "", false, "Unable to detect web services!", false)]
        [InlineData(BothSites, "wrong", true, "Passwords do not match.", false)]
        [InlineData(BothSites, "", false, "Unable to save settings file!", true)]
        [InlineData(BothSites, "secret", true, "Unable to save settings file!", true)]
        public void LeavesTheFileAsItWas(string sites, string input, bool encrypted, string message, bool withoutRights)
        {
            File.WriteAllText(SettingsFile.Path, SettingsFile.Xml("sa", "secret", "db01", 1433, false, encrypted));
            byte[] before = File.ReadAllBytes(SettingsFile.Path);

            Assert.Contains(message, Run(sites, input, withoutRights));

            // Bytes are compared, not parsed settings, so any rewrite that changes the content
            // fails.
            Assert.Equal(before, File.ReadAllBytes(SettingsFile.Path));
        }

        [Fact]
        public void ReplacesAFileThatIsNotXmlByBlankDefaults()
        {
            // Content that cannot be parsed gives default settings: empty strings and port 0,
            // which are then encrypted.
            File.WriteAllText(SettingsFile.Path, "not xml");

            Assert.Contains("Succesfully encrypted file!", Run(BothSites, ""));

            ConnectionSettings settings = SettingsFile.Read();
            Assert.True(settings.Encrypted);
            Assert.Equal("", Encryption.Decrypt(settings.UserName, SettingsFile.PassPhrase));
            Assert.Equal("", settings.InitialCatalog);
            Assert.Equal(0, settings.DatabasePort);
        }

        [Fact]
        public void LoaderDecryptsAndBuildsTheConnectionString()
        {
            //  GetInstance loads once a process, so only this test calls it.
            File.WriteAllText(SettingsFile.Path, SettingsFile.Xml("sa", "secret", "db01", 1433, false, true));

            //  A second caller that comes as soon as the instance is set must still find it plain.
            var loading = new Thread(() => ConnectionSettings.GetInstance());
            loading.Start();
            // The private static field is read by reflection to see the moment the instance is
            // set.
            FieldInfo instance = typeof(ConnectionSettings).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static);
            // Spins until the field is set or the thread has ended, so a load that fails cannot
            // loop forever.
            while (instance.GetValue(null) == null && loading.IsAlive)
            {
            }

            // Trust is false and the port is 1433, so the expected string has DBMSSOCN and the
            // decrypted user, password and host in plain text.
            Assert.Equal("Data Source=db01,1433;Network Library=DBMSSOCN;Initial Catalog=Main;MultipleActiveResultSets=True;" +
                "Min Pool Size=10;Max Pool Size=500;Pooling=True;User ID=sa;Password=secret", ConnectionSettings.ConnectionString);
        }
    }
}
