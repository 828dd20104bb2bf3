/*
 * Builds Commerce Runtime instances from an application configuration. The constructor reads the
 * "commerceRuntime" section and the named connection string once and combines them into one
 * runtime configuration held in a field. GetRuntime then reuses that configuration to create a
 * runtime for whatever channel id it is given. Construction fails straight away if either setting
 * is absent.
 */
namespace Prinerio.Storefront.Connector.AX2012CU12
{
	using System;
	using Prinerio.Storefront.Connector.Settings;
	using Microsoft.Dynamics.Commerce.Runtime;
	using Microsoft.Dynamics.Commerce.Runtime.Configuration;
	using Microsoft.Dynamics.Commerce.Runtime.Data;

	public class CommerceRuntimeFactory : ICommerceRuntimeFactory
	{
		private const string CommerceRuntimeSectionName = "commerceRuntime";
		private const string CommerceRuntimeConnectionStringName = "CommerceRuntimeConnectionString";

		private readonly CommerceRuntimeConfiguration _commerceRuntimeConfiguration;

		public CommerceRuntimeFactory(System.Configuration.Configuration configuration, IChannelConfiguration channelConfiguration)
		{
			if (configuration == null)
			{
				throw new ArgumentNullException(nameof(configuration));
			}

			if (channelConfiguration == null)
			{
				throw new ArgumentNullException(nameof(channelConfiguration));
			}

			// The "as" cast gives null both when the section is missing and when it has another
			// type, so both cases throw the same ArgumentException.
			var commerceRuntimeSection = configuration.GetSection(CommerceRuntimeSectionName) as CommerceRuntimeSection;
			if (commerceRuntimeSection == null)
			{
				throw new ArgumentException("Missing commerce runtime configuration section", nameof(configuration));
			}

			var commerceRuntimeConnectionStringSettings = configuration.ConnectionStrings.ConnectionStrings[CommerceRuntimeConnectionStringName];
			if (commerceRuntimeConnectionStringSettings == null)
			{
				throw new ArgumentException("Missing connection string named CommerceRuntimeConnectionString", nameof(configuration));
			}

			// This configuration is built once and shared by every runtime that GetRuntime
			// creates.
			this._commerceRuntimeConfiguration = new CommerceRuntimeConfiguration(
				commerceRuntimeSection,
				commerceRuntimeConnectionStringSettings.ConnectionString);
		}

		public CommerceRuntime GetRuntime(long channelId)
		{
			// Each call builds a new principal from the given channel id and an empty string
			// array, then creates a new runtime from the shared configuration.
			var principal = new CommercePrincipal(new CommerceIdentity(channelId, new string[0]));
			return CommerceRuntime.Create(this._commerceRuntimeConfiguration, principal);
		}
	}
}
