/*
 * Installs a WCF instance provider that creates each service object through the service type's
 * parameterless constructor and keeps a live count in WcfApiService.Instances. The attribute,
 * applied as a service behavior, sets this provider on every non-system endpoint when dispatch
 * behaviors are applied.
 */
using System;
using System.Threading;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Description;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace WcfServiceLibrary
{
    internal class InstanceProvider : IInstanceProvider
    {
        public object GetInstance(InstanceContext instanceContext, System.ServiceModel.Channels.Message message)
        {
            // Interlocked keeps the count right when calls arrive on several threads;
            // ReleaseInstance decrements it without disposing the instance.
            Interlocked.Increment(ref WcfApiService.Instances);
            return Activator.CreateInstance(instanceContext.Host.Description.ServiceType);
        }

        public object GetInstance(InstanceContext instanceContext)
        {
            return this.GetInstance(instanceContext, null);
        }

        public void ReleaseInstance(InstanceContext instanceContext, object instance)
        {
            Interlocked.Decrement(ref WcfApiService.Instances);
        }
    }

    public class InstanceProviderBehaviorAttribute : System.Attribute, IServiceBehavior
    {
        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher cd in serviceHostBase.ChannelDispatchers)
            {
                foreach (EndpointDispatcher ed in cd.Endpoints)
                {
                    // System endpoints keep their default provider.
                    if (!ed.IsSystemEndpoint)
                        ed.DispatchRuntime.InstanceProvider = new InstanceProvider();
                }
            }
        }

        /// <summary>
        /// Left empty; only dispatch needs changing.
        /// </summary>
        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase,
            System.Collections.ObjectModel.Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        { }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        { }
    }
}
