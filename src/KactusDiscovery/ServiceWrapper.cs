using System;
using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Opens a session channel of contract T to the application server: pStDireccion is the
    /// server's address and pStServicio the service's name under it, so
    /// ("net.tcp://127.0.0.1:8523", "KNmHencaWCF") talks to net.tcp://127.0.0.1:8523/KNmHencaWCF.
    /// </summary>
    public class ServiceWrapper<T>
    {
        private T channel;

        public ServiceWrapper(string pStDireccion, string pStServicio)
        {
            // net.tcp gives the transport session that the contract requires.
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            ChannelFactory<T> factory = new ChannelFactory<T>(binding, new EndpointAddress(pStDireccion + "/" + pStServicio));
            channel = factory.CreateChannel();
        }

        public T Channel
        {
            get { return channel; }
        }
    }
}
