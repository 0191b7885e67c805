/*
 * Serves WS-Federation metadata as XML for the application root of the current request.
 * ProcessRequest calls Init first, which reads the wsTrustEndpointsSection configuration, derives
 * the base URI and refills the static endpoint name lists. BuildMetaDataEntity then assembles one
 * EntityDescriptor holding an application service role and a token service role, and
 * MetadataSerializer writes it to the response. The role builders read _epConfig, _endPoints and
 * _issuedTokenEndpoints, so they depend on Init having run first. Any failure reaches the client
 * as an HTTP 404.
 */
namespace NorsaNo.IdentityModel.WSFederation
{
    using NorsaNo.IdentityModel;
    using System.Collections.Generic;
    using System.IdentityModel.Metadata;
    using System.IdentityModel.Protocols.WSTrust;
    using System.IdentityModel.Tokens;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;
    using System.Xml;
    using System;
    using System.Web;
    using System.ServiceModel;
    using System.IdentityModel;
    using System.Collections.ObjectModel;
    using System.Configuration;
    using System.Text;
    using System.Security.Cryptography.X509Certificates;
    using System.Globalization;
    using System.IO;
    using MFA.Utilities;



    public class WSFedMetadataHttpHandler : IHttpHandler
    {
        object criticalSection = new object();
        /// <summary>
        /// Holds the built descriptor, cached on this instance. It is volatile so the first null
        /// check, made without the lock, reads the current value.
        /// </summary>
        volatile EntityDescriptor entity;
        /// <summary>
        /// Holds endpoint addresses relative to the application root, replaced on each Init call.
        /// </summary>
        Endpoints _endPoints;

        /// <summary>
        /// Whitelist matched against configured endpoint names after their last two characters are
        /// removed. The field is static, so every instance shares it and each Init replaces it.
        /// </summary>
        static List<string> _issuedTokenEndpoints;
        static List<string> _trustEndpoints;
        /// <summary>
        /// Null when the section is missing or of another type. The endpoint list builders then add
        /// nothing, but reading HostName in the descriptor builders throws, which ProcessRequest
        /// turns into a 404.
        /// </summary>
        static WsTrustEndpointsSection _epConfig;
        
        /// <summary>
        /// false tells ASP.NET not to reuse this instance for later requests, so the cached entity
        /// lasts only as long as the instance.
        /// </summary>
        public bool IsReusable
        {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            // Set up services endpoints and sts list config
            try
            {
                // Must run before BuildMetaDataEntity, which reads the configuration and endpoint
                // fields that Init sets.
                Init();

                BuildMetaDataEntity();

                // Clearing headers and buffered output first leaves only the metadata XML in the
                // body.
                context.Response.ClearHeaders();
                context.Response.Clear();
                context.Response.ContentEncoding = Encoding.UTF8;
                context.Response.ContentType = "text/xml";

                MetadataSerializer ms = new MetadataSerializer();

                ms.WriteMetadata(context.Response.OutputStream, entity);
            }
            catch (Exception ex)
            {
                // With a debug query parameter, the exception message is written and Response.End
                // stops the request by throwing ThreadAbortException, so the 404 below is raised
                // only without debug.
                if (context.Request.QueryString["debug"] != null)
                {
                    context.Response.Write(ex.Message);
                    context.Response.End();
                }
                // Every failure, including configuration and certificate errors, reaches the
                // client as a 404 carrying the exception message.
                throw new HttpException(404, ex.Message);
            }

        }

        private void Init()
        {
            _epConfig = ConfigurationManager.GetSection("wsTrustEndpointsSection") as WsTrustEndpointsSection;

            HttpContext ctx = HttpContext.Current;
            Uri requestUri = new Uri(new Uri(ctx.Request.Url.AbsoluteUri), ctx.Request.ApplicationPath);

            _endPoints = new Endpoints(requestUri.AbsoluteUri);

            // Just a white list for IssuedToken STS

            List<string> issuedTokenEndpoints = new List<string>();

            // Only names in this list count as issued-token endpoints in
            // GetApplicationServiceEndpoint and BuildTargetScopeList.
            issuedTokenEndpoints.Add("IssuedTokenMixedAsymmetricBasic256");
            issuedTokenEndpoints.Add("IssuedTokenMixedAsymmetricBasic256Sha256");
            issuedTokenEndpoints.Add("IssuedTokenAsymmetricBasic256");
            issuedTokenEndpoints.Add("IssuedTokenAsymmetricBasic256Sha256");
            issuedTokenEndpoints.Add("IssuedTokenMixedSymmetricTripleDes");
            issuedTokenEndpoints.Add("IssuedTokenMixedSymmetricTripleDesSha256");
            issuedTokenEndpoints.Add("IssuedTokenMixedSymmetricBasic256");
            issuedTokenEndpoints.Add("IssuedTokenMixedSymmetricBasic256Sha256");
            issuedTokenEndpoints.Add("IssuedTokenSymmetricTripleDes");
            issuedTokenEndpoints.Add("IssuedTokenSymmetricTripleDesSha256");
            issuedTokenEndpoints.Add("IssuedTokenSymmetricBasic256");
            issuedTokenEndpoints.Add("IssuedTokenSymmetricBasic256Sha256");

            _issuedTokenEndpoints = issuedTokenEndpoints;

            List<string> trustEndpoints = new List<string>();

            trustEndpoints.Add("Certificate");
            trustEndpoints.Add("CertificateMixed");
            trustEndpoints.Add("CertificateTransport");
            trustEndpoints.Add("Username");
            trustEndpoints.Add("UsernameMixed");
            trustEndpoints.Add("UsernameBasicTransport");
            trustEndpoints.Add("Windows");
            trustEndpoints.Add("WindowsMixed");
            trustEndpoints.Add("WindowsTransport");
            trustEndpoints.Add("KerberosMixed");
            trustEndpoints.Add("IssuedTokenMixedAsymmetricBasic256Sha256");
            trustEndpoints.Add("IssuedTokenMixedAsymmetricBasic256");
            trustEndpoints.Add("IssuedTokenMixedSymmetricTripleDesSha256");
            trustEndpoints.Add("IssuedTokenMixedSymmetricTripleDes");
            trustEndpoints.Add("IssuedTokenMixedSymmetricBasic256Sha256");
            trustEndpoints.Add("IssuedTokenMixedSymmetricBasic256");
            trustEndpoints.Add("IssuedTokenAsymmetricBasic256Sha256");
            trustEndpoints.Add("IssuedTokenAsymmetricBasic256");
            trustEndpoints.Add("IssuedTokenSymmetricTripleDesSha256");
            trustEndpoints.Add("IssuedTokenSymmetricTripleDes");
            trustEndpoints.Add("IssuedTokenSymmetricBasic256Sha256");
            trustEndpoints.Add("IssuedTokenSymmetricBasic256");

            _trustEndpoints = trustEndpoints;

        }

        public void BuildMetaDataEntity()
        {
            // Double-checked locking: the outer check skips the lock once the entity is built, and
            // the inner check stops a thread that waited on the lock from building it again.
            if (entity.IsNull())
            {
                lock (criticalSection)
                {
                    if (entity.IsNull())
                    {
                        ApplicationServiceDescriptor appSvc = GetApplicationServiceDescriptor();
                        SecurityTokenServiceDescriptor sts = GetTokenServiceDescriptor();
                        EntityId id = new EntityId(SASetting.GetUrl_ThisRealm());

                        entity = new EntityDescriptor(id);
                        // Setting signing credentials from the server certificate makes
                        // MetadataSerializer sign the metadata as it writes it.
                        entity.SigningCredentials = new X509SigningCredentials(SASetting.ServerSigningCertificate);

                        entity.RoleDescriptors.Add(appSvc);
                        entity.RoleDescriptors.Add(sts);
                    }
                }
            }
        }

        /// <summary>
        /// Describes the relying-party side: WS-Trust 1.3, WS-Trust February 2005 and WS-Federation
        /// 1.2 as protocols, an encryption key, the requested claims, the issued-token target
        /// scopes, at most one issued-token endpoint and the passive WS-Federation endpoint.
        /// </summary>
        public ApplicationServiceDescriptor GetApplicationServiceDescriptor()
        {
            ApplicationServiceDescriptor desc = new ApplicationServiceDescriptor();

            desc.ServiceDisplayName = _epConfig.HostName;
            desc.ProtocolsSupported.Add(new Uri("http://docs.oasis-open.org/ws-sx/ws-trust/200512"));
            desc.ProtocolsSupported.Add(new Uri("http://schemas.xmlsoap.org/ws/2005/02/trust"));
            desc.ProtocolsSupported.Add(new Uri("http://docs.oasis-open.org/wsfed/federation/200706"));
           
            // The encryption key is the server signing certificate, with Use set to Encryption.
            desc.Keys.Add(GetEncryptionKeyDescriptor());

            BuildClaimList(desc.ClaimTypesRequested);
            BuildTargetScopeList(desc.TargetScopes);

            GetApplicationServiceEndpoint(desc.Endpoints);
            desc.PassiveRequestorEndpoints.Add(new EndpointReference(_endPoints.WSFederation.AbsoluteUri));

            return desc;
        }

        /// <summary>
        /// Describes the token issuer side: the same protocols and display name, the signing key,
        /// the SAML 1.x assertion namespace as the offered token type, the offered claims and one
        /// entry per configured WS-Trust endpoint.
        /// </summary>
        public SecurityTokenServiceDescriptor GetTokenServiceDescriptor()
        {
            SecurityTokenServiceDescriptor desc = new SecurityTokenServiceDescriptor();
            desc.ProtocolsSupported.Add(new Uri("http://docs.oasis-open.org/ws-sx/ws-trust/200512"));
            desc.ProtocolsSupported.Add(new Uri("http://schemas.xmlsoap.org/ws/2005/02/trust"));
            desc.ProtocolsSupported.Add(new Uri("http://docs.oasis-open.org/wsfed/federation/200706"));

            desc.ServiceDisplayName = _epConfig.HostName;

            desc.Keys.Add(GetSigningKeyDescriptor());

            desc.TokenTypesOffered.Add(new Uri(SamlConstants.Namespace));

            BuildClaimList(desc.ClaimTypesOffered);
            BuildSTSEndpointList(desc.SecurityTokenServiceEndpoints);

            desc.PassiveRequestorEndpoints.Add(new EndpointReference(_endPoints.WSFederation.AbsoluteUri));

            return desc;
        }

        /// <summary>
        /// Adds one endpoint reference per configured endpoint. Each carries embedded MEX metadata
        /// when that can be built, and a bare address otherwise.
        /// </summary>
        private void BuildSTSEndpointList(Collection<EndpointReference> endpointCollection)
        {
            if (_epConfig != null && _epConfig.Endpoints.Count > 0)
            {
                foreach (EndpointElement ep in _epConfig.Endpoints)
                {
                    try
                    {
                        // The address carries a metadata reader that points at the WS-Trust MEX
                        // address, and GetReaderAtMetadata reads that same XML back.
                        EndpointAddress addr = new EndpointAddress(_endPoints.LookupEndpointPath(ep.Name), null, null, CreateMetadataReader(_endPoints.WSTrustMex), null);
                       
                        XmlDictionaryReader metadataReader = addr.GetReaderAtMetadata();

                        XmlDocument doc = new System.Xml.XmlDocument();
                        doc.LoadXml(metadataReader.ReadOuterXml());

                        XmlNode meta = doc.DocumentElement;
                        XmlNode parent = meta.ParentNode;

                        // The Metadata element replaces the original root and takes it as its only
                        // child, so the reference gets <Metadata><original root/></Metadata>.
                        XmlElement metadataElement = doc.CreateElement("Metadata");

                        parent.RemoveChild(meta);
                        metadataElement.AppendChild(meta);

                        parent.AppendChild(metadataElement);

                        EndpointReference mex = new EndpointReference(_endPoints.LookupEndpointPath(ep.Name).AbsoluteUri);
                        mex.Details.Add(metadataElement);

                        endpointCollection.Add(mex);
                    }
                    catch
                    {
                        // Any failure while building the metadata still lists the endpoint, only
                        // without embedded metadata. A throw from LookupEndpointPath here escapes
                        // to ProcessRequest.
                        EndpointReference mex = new EndpointReference(_endPoints.LookupEndpointPath(ep.Name).AbsoluteUri);
                        endpointCollection.Add(mex);
                    }
                }
            }
        }


        private void GetApplicationServiceEndpoint(ICollection<EndpointReference> endpoints)
        {
            if (_epConfig != null && _epConfig.Endpoints.Count > 0)
            {
                foreach (EndpointElement ep in _epConfig.Endpoints)
                {

                    // Drops the last two characters before the whitelist check, so
                    // "IssuedTokenSymmetricBasic256ab" becomes "IssuedTokenSymmetricBasic256". A
                    // name shorter than two characters makes Substring throw.
                    string endpointName = ep.Name.Substring(0, ep.Name.Length - 2);

                    if (_issuedTokenEndpoints.Contains(endpointName))
                    {
                        endpoints.Add(new EndpointReference(_endPoints.LookupEndpointPath(ep.Name).AbsoluteUri));
                        // Stops at the first match, so later issued-token endpoints are not listed
                        // here.
                        break;
                    }
                }
            }

        }


        /// <summary>
        /// Always lists the name identifier claim first. It then adds each eSAMLAttributeSetting
        /// value that SASetting marks for inclusion, in enum value order, with its namespace and
        /// friendly name.
        /// </summary>
        public void BuildClaimList(ICollection<DisplayClaim> claims)
        {
            claims.Add(new DisplayClaim(ClaimNamespace.NameIdentifier) { DisplayTag = "Name ID" });
            foreach (eSAMLAttributeSetting attribute in Enum.GetValues(typeof(eSAMLAttributeSetting)))
            {
                if (SASetting.SAMLAttributeToInclude(attribute))
                    claims.Add(new DisplayClaim(SASetting.SAMLAttributeNameSpace(attribute)) { DisplayTag = SASetting.SAMLAttributeFriendlyName(attribute) });
            }
        }

        /// <summary>
        /// Lists each distinct issued-token endpoint once. Names are trimmed as in
        /// GetApplicationServiceEndpoint, and a later name that trims to an already added value is
        /// skipped.
        /// </summary>
        public void BuildTargetScopeList(ICollection<EndpointReference> endPoints)
        {
            Dictionary<string, Uri> addedSTS = new Dictionary<string, Uri>();

            if (_epConfig != null && _epConfig.Endpoints.Count > 0)
            {
                foreach (EndpointElement endpointConfig in _epConfig.Endpoints)
                {
                    string endpointName = endpointConfig.Name.Substring(0, endpointConfig.Name.Length - 2);

                    // For configured names "IssuedTokenSymmetricBasic256ab" and
                    // "IssuedTokenSymmetricBasic256cd", both trim to the same key, so only the
                    // first is added.
                    if (!_issuedTokenEndpoints.Contains(endpointName) || addedSTS.ContainsKey(endpointName))
                        continue;

                    addedSTS.Add(endpointName, _endPoints.LookupEndpointPath(endpointConfig.Name));

                    endPoints.Add(new EndpointReference(_endPoints.LookupEndpointPath(endpointConfig.Name).AbsoluteUri));
                }
            }
        }


        /// <summary>
        /// Wraps the whole certificate as a raw-data key identifier, so readers of the metadata get
        /// the certificate bytes rather than a thumbprint.
        /// </summary>
        public KeyDescriptor GetSigningKeyDescriptor()
        {
            X509Certificate2 cert = SASetting.ServerSigningCertificate;
            X509RawDataKeyIdentifierClause ki = (new X509SecurityToken(cert)).CreateKeyIdentifierClause<X509RawDataKeyIdentifierClause>();
            KeyDescriptor key = new KeyDescriptor(new SecurityKeyIdentifier(new SecurityKeyIdentifierClause[] { ki }));
            key.Use = KeyType.Signing;

            return key;
        }

        /// <summary>
        /// Uses the same certificate and clause as the signing key, and only Use differs.
        /// Decrypting what is encrypted to this key therefore needs the signing certificate's
        /// private key.
        /// </summary>
        public KeyDescriptor GetEncryptionKeyDescriptor()
        {
            X509Certificate2 cert = SASetting.ServerSigningCertificate;
            X509RawDataKeyIdentifierClause ki = (new X509SecurityToken(cert)).CreateKeyIdentifierClause<X509RawDataKeyIdentifierClause>();
            KeyDescriptor key = new KeyDescriptor(new SecurityKeyIdentifier(new SecurityKeyIdentifierClause[] { ki }));
            key.Use = KeyType.Encryption;

            return key;
        }


        /// <summary>
        /// Builds an in-memory MEX document: a metadata set with a single section that references
        /// mexAddress over WS-Addressing 1.0. The set is serialized to a string and reopened as a
        /// dictionary reader for EndpointAddress.
        /// </summary>
        private XmlDictionaryReader CreateMetadataReader(Uri mexAddress)
        {
            MetadataSet set = new MetadataSet();

            MetadataReference reference = new MetadataReference(new EndpointAddress(mexAddress),
                                                                 AddressingVersion.WSAddressing10);
            MetadataSection section = new MetadataSection(MetadataSection.MetadataExchangeDialect,
                                                          null,
                                                          reference);

            set.MetadataSections.Add(section);

            StringBuilder sb = new StringBuilder();

            StringWriter sw = new StringWriter(sb, CultureInfo.InvariantCulture);
            XmlTextWriter xtw = new XmlTextWriter(sw);

            // Both writers are flushed before sb is read, otherwise buffered XML could be missing
            // from the string.
            set.WriteTo(xtw);
            xtw.Flush();
            sw.Flush();

            StringReader sr = new StringReader(sb.ToString());
            XmlTextReader reader = new XmlTextReader(sr);

            return XmlDictionaryReader.CreateDictionaryReader(reader);
        }
    }
}
