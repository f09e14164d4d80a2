using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;

namespace Clarity.DistributedTasks.Helpers
{
    /// <summary>
    /// The base of the central server's SOAP clients: each call is made with no synchronization context on the calling
    /// thread, whose own is put back once the reply is in. Under Mono, HttpWebRequest.BeginGetResponse continues on the
    /// context of the thread that calls it, and WCF calls it on the caller's thread whenever the request stream is had at
    /// once: a call made on a UI thread (the tray's, the modeller's with its log window), which then waits for the reply,
    /// would have its reply read only after the binding's send timeout.
    /// </summary>
    internal abstract class SoapClient<TChannel> : ClientBase<TChannel> where TChannel : class
    {
        protected SoapClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
            Endpoint.Behaviors.Add(new CallerContext());
        }

        private sealed class CallerContext : IEndpointBehavior, IClientMessageInspector
        {
            public object BeforeSendRequest(ref Message request, IClientChannel channel)
            {
                var context = SynchronizationContext.Current;
                SynchronizationContext.SetSynchronizationContext(null);
                return context;
            }

            public void AfterReceiveReply(ref Message reply, object correlationState)
            {
                SynchronizationContext.SetSynchronizationContext((SynchronizationContext)correlationState);
            }

            public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
            {
                clientRuntime.MessageInspectors.Add(this);
            }

            public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }
            public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher) { }
            public void Validate(ServiceEndpoint endpoint) { }
        }
    }
}
