/*
 * Keeps one process-wide ServerConfigurations object and moves it between memory and the XML
 * configuration file. The properties read and write that object in memory only. LoadConfiguration
 * replaces it with a freshly deserialized one, SetConfigData replaces it with the caller's, and
 * UpdateConfiguration serializes whatever it holds back to the file.
 * ChangePasswordFromEncryptedStr checks a new encrypted password, stores it and writes the file at
 * once. Nothing here locks, and loading or SetConfigData swaps the whole object, so code that kept
 * a ServerConfigurations reference keeps the old values.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;
using HAUtility.DataDefinition;
using HAUtility.Encryption;
using log4net;

namespace HAUtility.Configuration
{
    /// <summary>
    /// Holds the configuration of the process and reads and writes the configuration file
    /// (HAEnvironment.SERVER_CONFIGURATION_PATH).
    /// </summary>
    public class ServerConfigurationHandler
    {
        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly ServerConfigurationHandler instance = new ServerConfigurationHandler();
        private readonly XmlSerializer serializer = new XmlSerializer(typeof(ServerConfigurations));
        private ServerConfigurations config = new ServerConfigurations();

        public static ServerConfigurationHandler GetInstance()
        {
            return instance;
        }

        public string ServerAddress { get { return config.ServerAddress; } set { config.ServerAddress = value; } }
        public int ServerPort { get { return config.ServerPort; } set { config.ServerPort = value; } }
        public string SMAddress { get { return config.SMAddress; } set { config.SMAddress = value; } }
        public int SMPort { get { return config.SMPort; } set { config.SMPort = value; } }
        /// <summary>
        /// Holds the encrypted text as it is kept in the file; this setter takes any text, and only
        /// ChangePasswordFromEncryptedStr checks that it decrypts.
        /// </summary>
        public string Password { get { return config.Password; } set { config.Password = value; } }
        public bool IsHAServerEnable { get { return config.IsHAServerEnable; } set { config.IsHAServerEnable = value; } }
        public int FailureDetectionTime { get { return config.FailureDetectionTime; } set { config.FailureDetectionTime = value; } }
        public int FailoverSuccessTime { get { return config.FailoverSuccessTime; } set { config.FailoverSuccessTime = value; } }
        public int FailbackSuccessTime { get { return config.FailbackSuccessTime; } set { config.FailbackSuccessTime = value; } }
        public string NetworkCard { get { return config.NetworkCard; } set { config.NetworkCard = value; } }

        /// <summary>
        /// Reads the file; the values held change only when it is read (and, with validation,
        /// valid).
        /// </summary>
        public ERROR_CODE LoadConfiguration(bool validation)
        {
            string path = HAEnvironment.SERVER_CONFIGURATION_PATH;
            // A missing file returns before anything is read, so the values held stay as they
            // were.
            if (!File.Exists(path))
            {
                log.Error(string.Format("[ServerConfigurationHandler] LoadConfiguration : {0} not found", path));
                return ERROR_CODE.CONFIG_FILE_NOT_FOUND;
            }

            ServerConfigurations loaded;
            try
            {
                using (StreamReader reader = new StreamReader(path))
                {
                    // Any failure here, from an unreadable file to malformed XML, ends in
                    // CONFIG_FILE_READ_FAILURE with the held values unchanged.
                    loaded = (ServerConfigurations)serializer.Deserialize(reader);
                }
            }
            catch (Exception e)
            {
                log.Error(string.Format("[ServerConfigurationHandler] LoadConfiguration : {0} - {1}", path, e.Message));
                return ERROR_CODE.CONFIG_FILE_READ_FAILURE;
            }

            // Without validation, any deserialized values are taken as they are, even missing
            // addresses or zero times.
            if (validation && !IsValid(loaded))
            {
                return ERROR_CODE.CONFIG_VALIDATION_FAILURE;
            }

            // The swap comes only after every check, so a failed load never changes what the
            // properties return.
            config = loaded;
            log.Debug(string.Format("[ServerConfigurationHandler] LoadConfiguration : {0} loaded - Server {1}:{2}, SM {3}:{4}, FailureDetectionTime {5}, NetworkCard '{6}'",
                path, config.ServerAddress, config.ServerPort, config.SMAddress, config.SMPort, config.FailureDetectionTime, config.NetworkCard));
            return ERROR_CODE.SUCCESS;
        }

        /// <summary>
        /// Writes the values held to the file.
        /// </summary>
        public ERROR_CODE UpdateConfiguration(bool validation)
        {
            // Validation looks at the values held in memory, not at what the file contains now; a
            // failure leaves the file untouched.
            if (validation && !IsValid(config))
            {
                return ERROR_CODE.CONFIG_VALIDATION_FAILURE;
            }

            StreamWriter writer;
            try
            {
                // The false argument overwrites the file instead of appending, and the text is
                // written as UTF-8.
                writer = new StreamWriter(HAEnvironment.SERVER_CONFIGURATION_PATH, false, Encoding.UTF8);
            }
            catch (Exception e)
            {
                log.Error(string.Format("[ServerConfigurationHandler] UpdateConfiguration : {0}", e.Message));
                // A writer that cannot be opened, for example for a missing folder or denied
                // access, is reported as CONFIG_FILE_WRITER_NULL.
                return ERROR_CODE.CONFIG_FILE_WRITER_NULL;
            }

            using (writer)
            {
                try
                {
                    serializer.Serialize(writer, config);
                }
                catch (InvalidOperationException e)
                {
                    log.Error(string.Format("[ServerConfigurationHandler] UpdateConfiguration : {0}", e.Message));
                    return ERROR_CODE.CONFIG_FILE_ENCODING_FAILURE;
                }
                catch (IOException e)
                {
                    log.Error(string.Format("[ServerConfigurationHandler] UpdateConfiguration : {0}", e.Message));
                    return ERROR_CODE.CONFIG_FILE_WRITE_FAILURE;
                }
            }
            return ERROR_CODE.SUCCESS;
        }

        /// <summary>
        /// The object is taken as it is, without validation, and nothing is written until
        /// UpdateConfiguration is called.
        /// </summary>
        public ERROR_CODE SetConfigData(ServerConfigurations newConfig)
        {
            if (newConfig == null)
            {
                return ERROR_CODE.PARAMETER_ERROR;
            }
            config = newConfig;
            return ERROR_CODE.SUCCESS;
        }

        /// <summary>
        /// Refuses a text that does not decrypt with the service's key; else stores and writes it.
        /// </summary>
        public ERROR_CODE ChangePasswordFromEncryptedStr(string encryptedPassword)
        {
            try
            {
                // The decrypted text is thrown away. Decrypting only shows that the text decrypts
                // with the service key, and the encrypted form is what gets stored.
                AES256Cipher.Decrypt(encryptedPassword, HAEnvironment.AES256_CIPHER_KEY);
            }
            catch (Exception)
            {
                return ERROR_CODE.CONFIG_PASSWORD_INVALID;
            }

            config.Password = encryptedPassword;
            // The file is written without validation, so a new password is saved even while other
            // held values would fail IsValid; the write's own error code is returned.
            return UpdateConfiguration(false);
        }

        private static bool IsValid(ServerConfigurations cfg)
        {
            IPAddress address;
            return IPAddress.TryParse(cfg.ServerAddress, out address)
                && IPAddress.TryParse(cfg.SMAddress, out address)
                && cfg.ServerPort > 0 && cfg.ServerPort < IPEndPoint.MaxPort
                && cfg.SMPort > 0 && cfg.SMPort <= IPEndPoint.MaxPort
                && cfg.FailureDetectionTime > 0 && cfg.FailoverSuccessTime > 0 && cfg.FailbackSuccessTime > 0;
        }
    }
}
