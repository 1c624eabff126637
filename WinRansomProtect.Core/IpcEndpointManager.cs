using System;
using System.IO;
using Newtonsoft.Json;

namespace WinRansomProtect.Core
{
    /// <summary>
    /// The endpoint file in the data folder: IpcServer writes its port and token there, IpcClient
    /// reads them.
    /// </summary>
    public static class IpcEndpointManager
    {
        public static void Save(int port, string token)
        {
            Paths.EnsureDirectory();
            File.WriteAllText(Paths.EndpointFile, JsonConvert.SerializeObject(new IpcEndpointInfo { Port = port, Token = token }));
        }

        /// <summary>
        /// Null when the service has not published an endpoint or the file can't be read.
        /// </summary>
        public static IpcEndpointInfo Load()
        {
            try
            {
                if (!File.Exists(Paths.EndpointFile)) return null;
                return JsonConvert.DeserializeObject<IpcEndpointInfo>(File.ReadAllText(Paths.EndpointFile));
            }
            catch
            {
                return null;
            }
        }

        public static void Delete()
        {
            if (File.Exists(Paths.EndpointFile)) File.Delete(Paths.EndpointFile);
        }
    }
}
