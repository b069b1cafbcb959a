using System.ServiceModel;
using Belrabex.Utilities;
using Belrabex.Utilities.BlackBoard;

namespace Agent.ServiceCore.KeepAlive
{
    [ServiceContract]
    public interface IKeepAliveService
    {
        [OperationContract]
        void KeepAlive(string userName);
    }

    /// <summary>
    /// The tray app calls KeepAlive while it runs. A user's first call is announced on the
    /// BlackBoard as a client logon.
    /// </summary>
    public class KeepAliveService : IKeepAliveService
    {
        public void KeepAlive(string userName)
        {
            if (ClientSessionStorage.KeepAlive(userName))
            {
                BlackBoard.Instance.Set(CommonAlvelioData.BlackBoard.EventKeys.ClientLoggedOnEvent, userName);
            }
        }
    }
}
