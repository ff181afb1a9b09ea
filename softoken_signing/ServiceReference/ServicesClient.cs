using System.ServiceModel;
using System.Threading;

namespace softoken_signing.ServiceReference
{
    /// <summary>The social-insurance gateway's web service.</summary>
    [ServiceContract(Namespace = "http://tempuri.org/")]
    public interface IServices
    {
        [OperationContract]
        void Process(string type, string username, string password, string msgType, string msgCode, string msgContent, byte[] data, ref object[] RetValues);
    }

    /// <summary>The gateway client; its endpoint comes from App.config.</summary>
    public class ServicesClient : ClientBase<IServices>, IServices
    {
        /// <remarks>
        /// MainForm calls this on the UI thread and blocks it until the reply. Mono's HttpWebRequest, under WCF, may post
        /// a step of the request to the caller's SynchronizationContext, where the blocked UI thread never runs it; so the
        /// call runs without one.
        /// </remarks>
        public void Process(string type, string username, string password, string msgType, string msgCode, string msgContent, byte[] data, ref object[] RetValues)
        {
            SynchronizationContext context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            try
            {
                Channel.Process(type, username, password, msgType, msgCode, msgContent, data, ref RetValues);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(context);
            }
        }
    }
}
