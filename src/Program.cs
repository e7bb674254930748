/*
 * Console tool that switches whether the connection settings file stores host, password and user
 * name encrypted. It finds the WebManager and WebComServer IIS sites through ServerManager and
 * stops both. It then either encrypts the settings or, after the user enters the current database
 * password, writes them back plain, and starts the sites again. ConnectionSettings.GetInstance
 * supplies the already-decrypted values, and EncryptFile and DecryptFile both change that shared
 * instance and save it through UpdateSettings.
 */
using Microsoft.Web.Administration;
using System;
using System.Linq;
using System.Security.Cryptography;

namespace QuaveRex.EncryptionTool
{
    class Program
    {
        /// <summary>
        /// Values encrypted with this phrase are decrypted with ConnectionSettings' own phrase on
        /// the next load, so both must hold the same value.
        /// </summary>
        private static string _passPhrase = "ENCRYPTION_PASSPHRASE_PLACEHOLDER";

        static void Main(string[] args)
        {
            try
            {
                //  Get current connection settings.
                ConnectionSettings connectionSettings = ConnectionSettings.GetInstance();

                //  Get list of sites and if QuaveRex services are available, stop services.
                ServerManager serverManager = new ServerManager();

                Site class1000WebSite = serverManager.Sites.FirstOrDefault(s => s.Name == "WebManager");
                Site serverWebSite = serverManager.Sites.FirstOrDefault(s => s.Name == "WebComServer");

                // Both sites must exist; if either is missing, nothing is stopped and the settings
                // file is left as it is.
                if (class1000WebSite != null && serverWebSite != null)
                {
                    Console.WriteLine("Stopping web services...");

                    //  Stop web sites.
                    class1000WebSite.Stop();
                    serverWebSite.Stop();

                    // State is read right after Stop, and the file is touched only when both sites
                    // report Stopped.
                    if (class1000WebSite.State == ObjectState.Stopped && serverWebSite.State == ObjectState.Stopped)
                    {
                        //  Services are stopped.

                        if (connectionSettings.Encrypted.HasValue && connectionSettings.Encrypted.Value)
                        {
                            //  If file is currently encrypted, get current password, decrypt file then restart web services.

                            Console.WriteLine("Please enter your current database password: ");

                            string password = Console.ReadLine();

                            // The comparison is against the password as decrypted at load, so the
                            // user must type the plain value. A mismatch leaves the file
                            // encrypted.
                            if (password == connectionSettings.Password) //  Check if passwords match otherwise unable to decrypt
                            {
                                //  Decrypt settings.
                                DecryptFile(connectionSettings);
                            }
                            else
                            {
                                Console.WriteLine("Passwords do not match.  Please contact support!");
                                Console.ReadKey();
                            }
                        }
                        else
                        {
                            //  If file is currently unencrypted, encrypt it and restart web sites.

                            //  Encrypt settings.
                            EncryptFile(connectionSettings);
                        }
                    }
                    else
                    {
                        Console.WriteLine("Unable to stop web services!");
                        Console.ReadKey();
                    }

                    // Reached whenever both sites were found, so the sites are restarted even
                    // after a failed stop, a wrong password or a failed save.
                    Console.WriteLine("Starting web services...");

                    //  Start web sites.
                    class1000WebSite.Start();
                    serverWebSite.Start();
                }
                else
                {
                    Console.WriteLine("Unable to detect web services!");
                    Console.ReadKey();
                }

                Console.WriteLine("Press any key to close...");
                Console.ReadKey();
            }
            catch (UnauthorizedAccessException)
            {
                Console.WriteLine("Please run as administrator!");
                Console.WriteLine("Press any key to close...");
                Console.ReadKey();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception occured.  Please contact support.");
                Console.WriteLine("Exception: " + ex.ToString());
                Console.WriteLine("Press any key to close...");
                Console.ReadKey();
            }
        }

        /// <summary>
        /// Encrypt current connection settings.
        /// </summary>
        /// <param name="settings"></param>
        static void EncryptFile(ConnectionSettings settings)
        {
            // Each call draws a new salt and IV. The in-memory instance now holds ciphertext for
            // these three fields, and that is what UpdateSettings writes along with Encrypted set
            // to true.
            settings.Password = Encryption.Encrypt(settings.Password, _passPhrase);
            settings.DatabaseHost = Encryption.Encrypt(settings.DatabaseHost, _passPhrase);
            settings.UserName = Encryption.Encrypt(settings.UserName, _passPhrase);

            settings.Encrypted = true;

            if (settings.UpdateSettings())
            {
                Console.WriteLine("Succesfully encrypted file!");
            }
            else
            {
                Console.WriteLine("Unable to save settings file!");
                Console.ReadKey();
            }
        }

        /// <summary>
        /// Decrypt current connection settings.
        /// </summary>
        /// <param name="settings"></param>
        static void DecryptFile(ConnectionSettings settings)
        {
            // Loading already decrypted host, password and user name, so clearing the flag and
            // saving writes those plain values, and nothing needs decrypting here.
            settings.Encrypted = false;

            if (settings.UpdateSettings())
            {
                Console.WriteLine("Succesfully decrypted file!");
            }
            else
            {
                Console.WriteLine("Unable to save settings file!");
                Console.ReadKey();
            }
        }
    }
}
