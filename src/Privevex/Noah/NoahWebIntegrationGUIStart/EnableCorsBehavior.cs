/*
 * Adds CORS response headers to the replies of a WCF endpoint. EnableCorsBehavior can be named as
 * a behavior extension in configuration. When the endpoint is built, its dispatch step registers a
 * CustomHeaderMessageInspector that holds a fixed set of headers. The inspector then copies those
 * headers onto each outgoing HTTP reply and leaves requests unchanged.
 */
namespace Privevex.Noah.NoahWebIntegrationGUIStart
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using System.ServiceModel.Configuration;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;
    using System.ServiceModel.Channels;

    public class EnableCorsBehavior : BehaviorExtensionElement, IEndpointBehavior
    {
        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        { }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        { }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            // Any origin may call, only GET and OPTIONS are allowed, and only the Content-Type
            // request header is permitted. A new dictionary is built each time the behavior is
            // applied to an endpoint.
            var headers = new Dictionary<string, string>
            {
                {"Access-Control-Allow-Origin", "*"},
                {"Access-Control-Allow-Methods", "GET,OPTIONS"},
                {"Access-Control-Allow-Headers", "Content-Type"}
            };

            endpointDispatcher.DispatchRuntime.MessageInspectors.Add(new CustomHeaderMessageInspector(headers));
        }

        public void Validate(ServiceEndpoint endpoint)
        { }

        public override Type BehaviorType
        {
            get { return typeof (EnableCorsBehavior); }
        }

        /// <summary>
        /// WCF configuration calls this to get the endpoint behavior that this extension element
        /// stands for.
        /// </summary>
        protected override object CreateBehavior()
        {
            return new EnableCorsBehavior();
        }
    }

    public class CustomHeaderMessageInspector : IDispatchMessageInspector
    {
        private readonly Dictionary<string, string> _requiredHeaders;
        public CustomHeaderMessageInspector(Dictionary<string, string> headers)
        {
            // A null set becomes an empty dictionary, and the inspector then adds nothing.
            _requiredHeaders = headers ?? new Dictionary<string, string>();
        }

        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            // do nothing
            return null;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
            // The as-cast yields null when the property is not an HttpResponseMessageProperty. The
            // null-conditional below then skips each header instead of throwing.
            var httpHeader = reply.Properties["httpResponse"] as HttpResponseMessageProperty;
            foreach (var pair in _requiredHeaders)
            {
                httpHeader?.Headers.Add(pair.Key, pair.Value);
            }
        }
    }



}
