/*
 * Keeps one process-wide set of SQL Server connection values, read from and written to
 * ConnectionSettings.config as XML in the application data directory. The first GetInstance call
 * loads the file, decrypting host, password and user name when the Encrypted flag is set. If
 * loading fails, it falls back to blank values and writes them out as a new file.
 * GetConnectionString builds a connection string from the instance's fields, and the static
 * ConnectionString caches that result for the rest of the process. UpdateSettings writes the
 * fields exactly as they are, so callers set values and the flag before saving.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace QuaveRex.EncryptionTool
{
    [Serializable]
    public class ConnectionSettings
    {
        private string _userName;
        private string _password;
        private string _initialCatalog;

        private int _databasePort;
        private string _databaseHost;

        private bool _trustedAuthentication;

        /// <summary>
        /// Nullable so that a file without this element loads as null, which LoadSettingsFromFile
        /// treats the same as false.
        /// </summary>
        private bool? _encrypted;

        /// <summary>
        /// Loading decrypts with this phrase, so it has to equal the phrase Program encrypted the
        /// values with, or decryption fails and loading falls back as described on the constructor.
        /// </summary>
        private static string _encryptionPassPhrase = "ENCRYPTION_PASSPHRASE_PLACEHOLDER";

        [XmlElement]
        public string UserName
        {
            get { return _userName; }
            set
            {
                _userName = value;
            }
        }
        [XmlElement]
        public string Password
        {
            get { return _password; }
            set
            {
                _password = value;
            }
        }
        [XmlElement]
        public string InitialCatalog
        {
            get { return _initialCatalog; }
            set
            {
                _initialCatalog = value;
            }
        }
        [XmlElement]
        public int DatabasePort
        {
            get { return _databasePort; }
            set
            {
                _databasePort = value;
            }
        }
        [XmlElement]
        public string DatabaseHost
        {
            get { return _databaseHost; }
            set
            {
                _databaseHost = value;
            }
        }
        [XmlElement]
        public bool TrustedAuthentication
        {
            get { return _trustedAuthentication; }
            set
            {
                _trustedAuthentication = value;
            }
        }

        [XmlElement]
        public bool? Encrypted
        {
            get { return _encrypted; }
            set
            {
                _encrypted = value;
            }
        }

        private static string _connectionString;

        public static string ConnectionString
        {
            get
            {
                // Built once from the singleton. GetConnectionString never returns an empty
                // string, so the cache is never rebuilt and later edits to the instance do not
                // reach it.
                if (string.IsNullOrEmpty(_connectionString))
                {
                    _connectionString = GetInstance().GetConnectionString();
                }

                return _connectionString;
            }
        }

        /// <summary>
        /// Blank defaults. XmlSerializer also creates each loaded instance through this constructor,
        /// so it writes nothing; GetInstance saves the defaults only when loading failed, including
        /// on a decryption error.
        /// </summary>
        private ConnectionSettings()
        {
            UserName = "";
            Password = "";
            DatabaseHost = "";
            InitialCatalog = "";
            DatabasePort = 0;
            TrustedAuthentication = false;
            Encrypted = false;
        }

        [ThreadStatic]
        public static string ConnectionStringOveride;

        private static ConnectionSettings instance;

        private static object instanceLock = new object();

        public static ConnectionSettings GetInstance()
        {
            // Double-checked locking: the outer check skips the lock once an instance exists, and
            // the inner check stops two threads that both saw null from loading twice.
            if (instance == null)
            {
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        // On success LoadSettingsFromFile assigns instance itself, so only the
                        // failure branch constructs one here.
                        bool loaded = LoadSettingsFromFile();

                        if (!loaded)
                        {
                            instance = new ConnectionSettings();
                            instance.SaveSettingsToFile();
                        }
                    }
                }
            }

            return instance;
        }

        public string GetConnectionString()
        {
            string connectionString;

            // Port 0 uses the host alone as Data Source; any other port gives "host,port" plus
            // Network Library=DBMSSOCN, which selects TCP/IP. For example, host srv with port 1433
            // gives "Data Source=srv,1433;".
            if (DatabasePort == 0)
            {
                connectionString = "Data Source={3};Initial Catalog={4};MultipleActiveResultSets=True;" +
                   "Min Pool Size=10;Max Pool Size=500;Pooling=True;";
            }
            else
            {
                connectionString = "Data Source={3},{2};Network Library=DBMSSOCN;Initial Catalog={4};MultipleActiveResultSets=True;" +
                    "Min Pool Size=10;Max Pool Size=500;Pooling=True;";
            }

            if (TrustedAuthentication)
            {
                connectionString += "Integrated Security=SSPI";
            }
            else
            {
                connectionString += "User ID={0};Password={1}";
            }


            // Placeholders map by position: {0} user, {1} password, {2} port, {3} host, {4}
            // catalog. The port-0 template never uses {2}, and the integrated-security suffix
            // never uses {0} or {1}.
            connectionString = string.Format(connectionString, _userName, _password, _databasePort, _databaseHost, _initialCatalog);

            return connectionString;
        }

        /// <summary>
        /// Any failure, such as a missing file, malformed XML, bad Base64 or a failed decryption,
        /// is caught and reported as false, so no exception reaches GetInstance.
        /// </summary>
        private static bool LoadSettingsFromFile()
        {
            bool success = true;

            try
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(ConnectionSettings));

                string path = Path.Combine(Paths.ApplicationDataDirectory, "ConnectionSettings.config");

                using (var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    ConnectionSettings settings = (ConnectionSettings)xmlSerializer.Deserialize(fileStream);

                    // Only host, password and user name are stored encrypted; InitialCatalog and
                    // the port are always plain.
                    if (settings.Encrypted.HasValue && settings.Encrypted.Value)
                    {
                        settings.DatabaseHost = Encryption.Decrypt(settings.DatabaseHost, _encryptionPassPhrase);
                        settings.Password = Encryption.Decrypt(settings.Password, _encryptionPassPhrase);
                        settings.UserName = Encryption.Decrypt(settings.UserName, _encryptionPassPhrase);
                    }

                    //  Set only once plain, as GetInstance checks it outside the lock.
                    instance = settings;
                }
            }
            catch (Exception)
            {
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Returns false when the file could not be written, for example without rights or while in use.
        /// </summary>
        public bool UpdateSettings()
        {
            return SaveSettingsToFile();
        }

        /// <summary>
        /// FileMode.Create replaces any existing file, and the object is serialized as it stands,
        /// so whatever the fields hold, plain or encrypted, is written along with the Encrypted
        /// flag.
        /// </summary>
        private bool SaveSettingsToFile()
        {
            bool success = true;

            try
            {
                //  Write settings to file.
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(ConnectionSettings));

                string path = Path.Combine(Paths.ApplicationDataDirectory, "ConnectionSettings.config");

                using (FileStream fileStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Write)) //  Locking will collide with PoolManager and cause crash.
                {
                    xmlSerializer.Serialize(fileStream, this);
                }
            }
            catch
            {
                success = false;
            }

            return success;
        }
    }
}
