using System.ServiceModel;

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
        public void Process(string type, string username, string password, string msgType, string msgCode, string msgContent, byte[] data, ref object[] RetValues)
        {
            Channel.Process(type, username, password, msgType, msgCode, msgContent, data, ref RetValues);
        }
    }
}
