// Stand-ins for the agent product's other nine WCF services. Each contract has the one operation
// that a WCF host needs to open, so that their endpoints are hosted and supervised.
using System.ServiceModel;

namespace Agent.ServiceCore.BlackBoardService
{
    [ServiceContract] public interface IBlackBoardService { [OperationContract] void Ping(); }
    public class BlackBoardService : IBlackBoardService { public void Ping() { } }
}

namespace Agent.ServiceCore.Configuration
{
    [ServiceContract] public interface IConfigService { [OperationContract] void Ping(); }
    public class ConfigService : IConfigService { public void Ping() { } }
}

namespace Agent.ServiceCore.Downloading
{
    [ServiceContract] public interface IDownloaderService { [OperationContract] void Ping(); }
    public class DownloaderService : IDownloaderService { public void Ping() { } }
}

namespace Agent.ServiceCore.Logging
{
    [ServiceContract] public interface ILoggingService { [OperationContract] void Ping(); }
    public class LoggingService : ILoggingService { public void Ping() { } }
}

namespace Agent.ServiceCore.Patching
{
    [ServiceContract] public interface IPatcherService { [OperationContract] void Ping(); }
    public class PatcherService : IPatcherService { public void Ping() { } }
}

namespace Agent.ServiceCore.RemovalTools
{
    [ServiceContract] public interface IRemovalToolService { [OperationContract] void Ping(); }
    public class RemovalToolService : IRemovalToolService { public void Ping() { } }
}

namespace Agent.ServiceCore.Scanning
{
    [ServiceContract] public interface IScannerService { [OperationContract] void Ping(); }
    public class ScannerService : IScannerService { public void Ping() { } }
}

namespace Agent.ServiceCore.Monitoring
{
    [ServiceContract] public interface ISysMonService { [OperationContract] void Ping(); }
    public class SysMonService : ISysMonService { public void Ping() { } }
}

namespace Agent.ServiceCore.Updating
{
    [ServiceContract] public interface IUpdaterService { [OperationContract] void Ping(); }
    public class UpdaterService : IUpdaterService { public void Ping() { } }
}
