// Stand-in for the agent desktop host's service base class and its signed-in CRM connection.
// The host is a whole program that no registry serves; this lets the service's code run.
using System;
using Microsoft.Xrm.Sdk;

namespace Microsoft.Uii.AifServices
{
    public abstract class AifServiceBase
    {
        /// <summary>The connection the host signed in with; the host sets it before it creates services.</summary>
        public static CrmServiceClient SignedInClient { get; set; }

        public CrmServiceClient CrmServiceClient => SignedInClient;
    }

    /// <summary>
    /// The signed-in connection: an online organisation is reached through the web proxy client,
    /// an on-premises one through the service proxy; the other stays null.
    /// </summary>
    public class CrmServiceClient
    {
        public CrmServiceClient(IOrganizationService service, bool online)
        {
            if (online)
                OrganizationWebProxyClient = service;
            else
                OrganizationServiceProxy = service;
        }

        public IOrganizationService OrganizationWebProxyClient { get; }
        public IOrganizationService OrganizationServiceProxy { get; }

        private IOrganizationService Service => OrganizationWebProxyClient ?? OrganizationServiceProxy;

        public Guid Create(Entity entity) => Service.Create(entity);

        public OrganizationResponse Execute(OrganizationRequest request) => Service.Execute(request);
    }
}
