using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Opens the WCF session channel of contract T at net.tcp://{valueA}/{valueB}, where valueA is
    /// the server's host and port and valueB the service's name. There is no Windows
    /// authentication, so the binding has no security.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string valueA, string valueB)
        {
            ChannelFactory<T> factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None),
                new EndpointAddress("net.tcp://" + valueA + "/" + valueB));
            Channel = factory.CreateChannel();
        }
    }
}
