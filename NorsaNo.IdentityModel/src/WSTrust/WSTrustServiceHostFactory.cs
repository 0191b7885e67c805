/*
 * Creates the WS-Trust service host. The constructor string names a configuration type, which is
 * resolved through the ASP.NET build manager and instantiated with its parameterless constructor,
 * public or not. The resulting configuration is passed with the base addresses to
 * WSTrustServiceHost.
 */
using System;
using System.IdentityModel.Configuration;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Security;
using System.Web.Compilation;
using NorsaNo.IdentityModel.WSTrust;

namespace NorsaNo.IdentityModel.WSTrust
{
	public class WSTrustServiceHostFactory : ServiceHostFactory
	{
		#region Constructors

		public WSTrustServiceHostFactory()
		{
		}

		#endregion

		#region Private Methods

		protected virtual SecurityTokenServiceConfiguration CreateSecurityTokenServiceConfiguration(string constructorString)
		{
			// An unknown type name throws here, since throwOnError is true.
			var type = BuildManager.GetType(constructorString, true);

			object serviceConfiguration = Activator.CreateInstance(type, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.CreateInstance, null, null, null);

			// A type that is not a SecurityTokenServiceConfiguration yields null, which is what
			// the host receives.
			return serviceConfiguration as SecurityTokenServiceConfiguration;
		}
		#endregion

		#region Overrides 

		public override ServiceHostBase CreateServiceHost(string constructorString, Uri[] baseAddresses)
		{
			var config = CreateSecurityTokenServiceConfiguration(constructorString);

			return new WSTrustServiceHost(config, baseAddresses);
		}

		#endregion
	}
}
