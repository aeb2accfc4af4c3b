// Stand-in for the logging service, which can't be had here: a self-hosted WCF ServiceHost for
// ILoggerService that answers its own clock's UTC time and keeps each entry Log receives.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using LoggerLibrary.LoggerService;

namespace Stubs
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class LoggerServiceStub : ILoggerService
    {
        public class ReceivedEntry
        {
            public Guid AccountID;
            public DateTime Timestamp;
            public string Type;
            public string AppName;
            public Dictionary<string, string> Params;
        }

        public readonly List<ReceivedEntry> Received = new List<ReceivedEntry>();
        private ServiceHost _host;

        /// <summary>
        /// Hosts the service at the address, for example http://127.0.0.1:8731/LoggerService.
        /// </summary>
        public void Open(string address)
        {
            _host = new ServiceHost(this);
            _host.AddServiceEndpoint(typeof(ILoggerService), new BasicHttpBinding(), address);
            _host.Open();
        }

        public void Close()
        {
            _host.Close();
        }

        public DateTime GetServerTimeUTC()
        {
            return DateTime.UtcNow;
        }

        public void Log(Guid accountID, DateTime? sessionStart, DateTime timestamp, string type, string appName, Dictionary<string, string> kvpParams)
        {
            lock (Received)
                Received.Add(new ReceivedEntry { AccountID = accountID, Timestamp = timestamp, Type = type, AppName = appName, Params = kvpParams });
        }
    }
}
