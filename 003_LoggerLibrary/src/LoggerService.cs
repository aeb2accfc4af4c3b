using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace LoggerLibrary.LoggerService
{
    /// <summary>
    /// Contract of the logging service, in the form a service reference gives it.
    /// </summary>
    [ServiceContract(ConfigurationName = "LoggerService.ILoggerService")]
    public interface ILoggerService
    {
        [OperationContract]
        DateTime GetServerTimeUTC();

        [OperationContract]
        void Log(Guid accountID, DateTime? sessionStart, DateTime timestamp, string type, string appName, Dictionary<string, string> kvpParams);
    }

    /// <summary>
    /// Client of the logging service; the parameterless constructor takes its endpoint from the
    /// host's config.
    /// </summary>
    public class LoggerServiceClient : ClientBase<ILoggerService>, ILoggerService
    {
        public LoggerServiceClient()
        {
        }

        public DateTime GetServerTimeUTC()
        {
            return Channel.GetServerTimeUTC();
        }

        public void Log(Guid accountID, DateTime? sessionStart, DateTime timestamp, string type, string appName, Dictionary<string, string> kvpParams)
        {
            Channel.Log(accountID, sessionStart, timestamp, type, appName, kvpParams);
        }
    }
}
