/*
 * Trims the WSDL that WCF exports for a WS-Trust endpoint so only the Issue operations remain, and
 * rewrites the advertised address of Windows transport endpoints. ExportEndpoint removes port-type
 * operations that IsOperationSupported rejects, along with their messages. It then drops binding
 * operations named in the set the constructor fills, with the policies they reference, and swaps
 * the host name as Endpoints does. The other interface members are empty, so only published
 * metadata changes, not runtime dispatch.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Web.Services.Description;
using System.Xml;
using MFA.Utilities;

namespace NorsaNo.IdentityModel.WSTrust
{
    internal class SACustomEndpointBehavior : IWsdlExportExtension, IEndpointBehavior
    {
        /// <summary>
        /// Used only as a set of names; every value is null. StringDictionary stores keys in lower
        /// case, so the ContainsKey test below ignores case, and Add throws on a repeated name.
        /// </summary>
        private readonly StringDictionary _unSupportedOperations = new StringDictionary();

        /// <summary>
        /// Lists Cancel, Renew, Validate and every Response operation for both trust versions, in
        /// sync and Async form. Issue itself is absent, so its binding operations are kept.
        /// </summary>
        public SACustomEndpointBehavior()
        {
            //2005
            _unSupportedOperations.Add("TrustFeb2005CancelAsync", null);
            _unSupportedOperations.Add("TrustFeb2005RenewAsync", null);
            _unSupportedOperations.Add("TrustFeb2005ValidateAsync", null);
            _unSupportedOperations.Add("TrustFeb2005CancelResponseAsync", null);
            _unSupportedOperations.Add("TrustFeb2005IssueResponseAsync", null);
            _unSupportedOperations.Add("TrustFeb2005RenewResponseAsync", null);
            _unSupportedOperations.Add("TrustFeb2005ValidateResponseAsync", null);
            //13
            _unSupportedOperations.Add("Trust13CancelAsync", null);
            _unSupportedOperations.Add("Trust13RenewAsync", null);
            _unSupportedOperations.Add("Trust13ValidateAsync", null);
            _unSupportedOperations.Add("Trust13CancelResponseAsync", null);
            _unSupportedOperations.Add("Trust13IssueResponseAsync", null);
            _unSupportedOperations.Add("Trust13RenewResponseAsync", null);
            _unSupportedOperations.Add("Trust13ValidateResponseAsync", null);

            //2005
            _unSupportedOperations.Add("TrustFeb2005Cancel", null);
            _unSupportedOperations.Add("TrustFeb2005Renew", null);
            _unSupportedOperations.Add("TrustFeb2005Validate", null);
            _unSupportedOperations.Add("TrustFeb2005CancelResponse", null);
            _unSupportedOperations.Add("TrustFeb2005IssueResponse", null);
            _unSupportedOperations.Add("TrustFeb2005RenewResponse", null);
            _unSupportedOperations.Add("TrustFeb2005ValidateResponse", null);
            //13
            _unSupportedOperations.Add("Trust13Cancel", null);
            _unSupportedOperations.Add("Trust13Renew", null);
            _unSupportedOperations.Add("Trust13Validate", null);
            _unSupportedOperations.Add("Trust13CancelResponse", null);
            _unSupportedOperations.Add("Trust13IssueResponse", null);
            _unSupportedOperations.Add("Trust13RenewResponse", null);
            _unSupportedOperations.Add("Trust13ValidateResponse", null);
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        public void ExportContract(WsdlExporter exporter, WsdlContractConversionContext context)
        {
        }

        /// <summary>
        /// Messages are collected across all port types and removed only after the loops, since
        /// sd.Messages is being enumerated while they are found.
        /// </summary>
        public void ExportEndpoint(WsdlExporter exporter, WsdlEndpointConversionContext context)
        {
            System.Web.Services.Description.ServiceDescription sd = context.WsdlPort.Service.ServiceDescription;
            List<Operation> operationsToRemove = new List<Operation>();
            List<System.Web.Services.Description.Message> messagesToRemove = new List<System.Web.Services.Description.Message>();

            foreach (PortType pt in sd.PortTypes)
            {
                foreach (Operation op in pt.Operations)
                {
                    // A port type whose name is none of the four known contracts loses every
                    // operation, since IsOperationSupported returns false for it.
                    if (IsOperationSupported(pt.Name, op.Name) == false)
                    {
                        operationsToRemove.Add(op);
                        foreach (System.Web.Services.Description.Message msg in sd.Messages)
                        {
                            // Messages are matched by exact ordinal name, so a message is removed
                            // whether it is the operation's input or its output.
                            if (StringComparer.Ordinal.Equals(msg.Name, op.Messages.Input.Message.Name) || StringComparer.Ordinal.Equals(msg.Name, op.Messages.Output.Message.Name))
                                messagesToRemove.Add(msg);
                        }
                    }
                }
                // Removal waits until enumeration ends, because changing the collection mid-loop
                // throws. The list is then cleared, since removing another port type's operation
                // from this one throws.
                foreach (Operation op in operationsToRemove)
                    pt.Operations.Remove(op);
                operationsToRemove.Clear();
            }

            foreach (System.Web.Services.Description.Message msg in messagesToRemove)
            {
                sd.Messages.Remove(msg);
            }

            // Binding operations are filtered by the constructor's name set, not by
            // IsOperationSupported, so changing which operations are supported means updating
            // both.
            RemoveOperationFromWsdlBinding(context);

            // The path test ignores case, so both .../2005/windowstransport and
            // .../13/windowstransport are rewritten.
            if (context.Endpoint.Address != null && IsWindowsTransportEndpoint(context.Endpoint.Address.Uri.AbsolutePath))
            {
                // EndpointAddress cannot be changed in place, so a new one is built and the
                // existing identity is passed along to keep it in the metadata.
                var identity = context.Endpoint.Address.Identity;
                Uri newAddress = GetNewWindowsTransportUrl(context.Endpoint.Address.Uri.AbsoluteUri);
                context.Endpoint.Address = new EndpointAddress(newAddress, identity);

                // The WSDL port holds its own copy of the location. It is updated only when its
                // first extension is a SOAP 1.2 address; other bindings keep the old host.
                if (context.WsdlPort.Extensions.Count > 0)
                {
                    if (context.WsdlPort.Extensions[0] is Soap12AddressBinding binding)
                    {
                        binding.Location = newAddress.AbsoluteUri;
                    }
                }
            }
        }

        bool IsWindowsTransportEndpoint(string endpointPath)
        {
            return endpointPath.ToLower().EndsWith("windowstransport");
        }

        /// <summary>
        /// Repeats the host rewrite of the Endpoints constructor: every occurrence of the realm
        /// label, e.g. "NorsaNo3" for realm 3, is replaced in the full URI text.
        /// </summary>
        Uri GetNewWindowsTransportUrl(string oldUri)
        {
            int realmNumber = Tools.GetRealmNumber();
            string oldFqdn = "NorsaNo" + (realmNumber < 0 ? "" : realmNumber.ToString());
            string newFqdn = Tools.ReadAppSettings("WSTrustRewriteEndpoint", "");

            // An empty setting leaves the address unchanged, as in the constructor in Endpoints.
            if (newFqdn.Length > 0)
            {
                string newUri = oldUri.Replace(oldFqdn, newFqdn);

                return new Uri(newUri);
            }
            else
                return new Uri(oldUri);
        }

        /// <summary>
        /// Only Issue and IssueAsync survive, each only under its own version's contracts. For
        /// example, (IWSTrust13Sync, Trust13Issue) is kept, while (IWSTrust13Sync,
        /// TrustFeb2005Issue) and any Cancel or Validate are removed. The two contract tests are
        /// disjoint, so at most one assigns result.
        /// </summary>
        static bool IsOperationSupported(string serviceContract, string operation)
        {
            bool result = false;
            // Empty or null names throw ArgumentNullException, which propagates out of
            // ExportEndpoint rather than skipping the operation.
            if (string.IsNullOrEmpty(serviceContract))
            {
                throw new ArgumentNullException("serviceContract");
            }
            if (string.IsNullOrEmpty(operation))
            {
                throw new ArgumentNullException("operation");
            }
            if (StringComparer.Ordinal.Equals(serviceContract, "IWSTrustFeb2005Async") ||
                StringComparer.Ordinal.Equals(serviceContract, "IWSTrustFeb2005Sync"))
            {
                result = StringComparer.Ordinal.Equals(operation, "TrustFeb2005IssueAsync") ||
                         StringComparer.Ordinal.Equals(operation, "TrustFeb2005Issue");
            }
            if (StringComparer.Ordinal.Equals(serviceContract, "IWSTrust13Async") ||
                StringComparer.Ordinal.Equals(serviceContract, "IWSTrust13Sync"))
            {
                result = StringComparer.Ordinal.Equals(operation, "Trust13IssueAsync") ||
                         StringComparer.Ordinal.Equals(operation, "Trust13Issue");
            }

            return result;
        }

        void RemoveOperationFromWsdlBinding(WsdlEndpointConversionContext context)
        {
            //If there are unsupported operations, remove them from the WSDL bindings container
            List<OperationBinding> operationsToRemove = (from OperationBinding operation in context.WsdlBinding.Operations
                                                         where _unSupportedOperations.ContainsKey(operation.Name)
                                                         select operation).ToList();
            foreach (OperationBinding operationBinding in operationsToRemove)
            {
                context.WsdlBinding.Operations.Remove(operationBinding);
                // The policy lookup reads the removed entry's own input and output extensions,
                // which it still holds after leaving the collection.
                RemoveOperationPolicyFromWsdl(context, operationBinding);
            }
        }

        /// <summary>
        /// Helper method that finds the policies for the operation being removed and then removes those from WSDL policy
        /// Per http://support.microsoft.com/default.aspx?scid=kb;EN-US;906464, removing method from binding alone
        /// is not sufficient to remove all the policies associated with the operation. 
        /// </summary>
        /// <param name="context">WSDL conversion context</param>
        /// <param name="operationBinding">Operation Binding object</param>
        static void RemoveOperationPolicyFromWsdl(WsdlEndpointConversionContext context, OperationBinding operationBinding)
        {
            // Takes the URI attribute of the first ws-policy 2004/09 PolicyReference among the
            // input extensions. Extensions that are not XmlElement become null and are filtered
            // out; the result is null when no such element exists.
            string inputPolicy =
                (from XmlElement element in
                     (from object at in operationBinding.Input.Extensions select at as XmlElement)
                 where element != null && StringComparer.Ordinal.Equals(element.NamespaceURI, "http://schemas.xmlsoap.org/ws/2004/09/policy") && StringComparer.Ordinal.Equals(element.LocalName, "PolicyReference")
                 select element.GetAttribute("URI")).FirstOrDefault();

            string outputPolicy =
                (from XmlElement element1 in
                     (from object at in operationBinding.Output.Extensions select at as XmlElement)
                 where element1 != null && StringComparer.Ordinal.Equals(element1.NamespaceURI, "http://schemas.xmlsoap.org/ws/2004/09/policy") && StringComparer.Ordinal.Equals(element1.LocalName, "PolicyReference")
                 select element1.GetAttribute("URI")).FirstOrDefault();

            object inputExtension = null;
            object outputPolicyExtension = null;
            // A reference is a fragment such as "#P1"; Substring(1) strips the '#' so it compares
            // equal to the policy's wsu:Id "P1".
            foreach (object policy in context.WsdlBinding.ServiceDescription.Extensions)
            {
                if (policy is XmlElement element)
                {
                    if (StringComparer.Ordinal.Equals(element.NamespaceURI, "http://schemas.xmlsoap.org/ws/2004/09/policy") && StringComparer.Ordinal.Equals(element.LocalName, "Policy"))
                    {
                        string id = element.GetAttribute("Id", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd");
                        if (string.IsNullOrEmpty(id))
                        {
                            continue;
                        }
                        // Each side keeps only its first match, and the else lets one policy
                        // element be claimed by input or output, never both.
                        if (inputExtension == null && inputPolicy != null && StringComparer.Ordinal.Equals(inputPolicy.Substring(1), id))
                        {
                            inputExtension = policy;
                        }
                        else if (outputPolicyExtension == null && outputPolicy != null && StringComparer.Ordinal.Equals(outputPolicy.Substring(1), id))
                        {
                            outputPolicyExtension = policy;
                        }
                    }
                }
            }

            // Removal waits until after the loop because Extensions was being enumerated above.
            if (inputExtension != null)
            {
                context.WsdlBinding.ServiceDescription.Extensions.Remove(inputExtension);
            }

            if (outputPolicyExtension != null)
            {
                context.WsdlBinding.ServiceDescription.Extensions.Remove(outputPolicyExtension);
            }
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }
}
