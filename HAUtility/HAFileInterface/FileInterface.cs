using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;
using HAUtility.Configuration;
using HAUtility.DataDefinition;
using log4net;

namespace HAUtility.HAFileInterface
{
    public delegate void FileRequestCallback(RequestFileInfo requestFileInfo);

    /// <summary>
    /// One request read from a request file: FileName is the client ID (the file's name without
    /// .xml), Data the request.
    /// </summary>
    public class RequestFileInfo
    {
        public string FileName;
        public object Data;
    }

    public static class FileMessage
    {
        public class RequestToServer
        {
            public string ProcessRequest;               // ENABLE, DISABLE or CHGPWD
            public ServerConfigurations ServerConfig;
            public string NewPassword;                  // AES256Cipher text
        }
    }

    /// <summary>
    /// Tools ask through files: a request is &lt;clientID&gt;.xml (a RequestToServer) in
    /// HAEnvironment.FILE_INTERFACE_PATH; it is removed when read, and the answer, the name of an
    /// ERROR_CODE, is written to &lt;clientID&gt;.response beside it.
    /// </summary>
    public class FileInterface
    {
        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly HA_SERVICE_TYPE serviceType;
        private readonly FileRequestCallback callback;
        private readonly XmlSerializer serializer = new XmlSerializer(typeof(FileMessage.RequestToServer));
        private Thread pollThread;

        public FileInterface(HA_SERVICE_TYPE serviceType, FileRequestCallback callback)
        {
            this.serviceType = serviceType;
            this.callback = callback;
        }

        public void Start()
        {
            Directory.CreateDirectory(HAEnvironment.FILE_INTERFACE_PATH);
            pollThread = new Thread(Poll) { IsBackground = true, Name = "FileInterface" };
            pollThread.Start();
            log.Debug(string.Format("[FileInterface] Start : {0} polls {1}", serviceType, HAEnvironment.FILE_INTERFACE_PATH));
        }

        public void Response(string clientID, ERROR_CODE response)
        {
            File.WriteAllText(Path.Combine(HAEnvironment.FILE_INTERFACE_PATH, clientID + ".response"), response.ToString());
        }

        private void Poll()
        {
            while (true)
            {
                foreach (string file in Directory.GetFiles(HAEnvironment.FILE_INTERFACE_PATH, "*.xml"))
                {
                    RequestFileInfo request = new RequestFileInfo { FileName = Path.GetFileNameWithoutExtension(file) };
                    try
                    {
                        using (StreamReader reader = new StreamReader(file))
                        {
                            request.Data = serializer.Deserialize(reader);
                        }
                        File.Delete(file);
                        callback(request);
                    }
                    catch (Exception e)
                    {
                        log.Error(string.Format("[FileInterface] Poll : {0} - {1}", file, e));
                        File.Delete(file);
                    }
                }
                Thread.Sleep(500);
            }
        }
    }
}
