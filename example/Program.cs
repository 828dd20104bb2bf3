/*
 * Reads the connector config file named by the first argument and builds a StructureMap container
 * from it the way the host would. It runs channel staging and then catalog staging with one shared
 * ImportContext and profiling item. The container holds a single StagingRepository instance: the
 * steps fill it, and Main reads it back to print every document and collect the product listing
 * sets. Those sets are then marked in progress and afterwards as succeeded in the product listing
 * repository.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Newtonsoft.Json.Linq;
using Prinerio.Storefront.Connector.AX2012CU12.Staging;
using Prinerio.Storefront.Connector.Bootstrapper;
using Prinerio.Storefront.Connector.Catalog;
using Prinerio.Storefront.Connector.Common;
using Prinerio.Storefront.Connector.Common.Settings;
using Prinerio.Storefront.Connector.Common.Staging;
using Prinerio.Storefront.Connector.Diagnostics;
using Prinerio.Storefront.Connector.Settings;
using StructureMap;

namespace Prinerio.Storefront.Connector.AX2012CU12.Example
{
    /// <summary>
    /// Plays the host: loads the module from a connector config file, runs its two import steps
    /// and marks the staged products' listings as published.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Without an argument, args[0] throws IndexOutOfRangeException. The mapped file is
            // opened in place of the program's own config file.
            var configuration = ConfigurationManager.OpenMappedExeConfiguration(
                new ExeConfigurationFileMap { ExeConfigFilename = args[0] }, ConfigurationUserLevel.None);
            var container = CreateContainer(configuration);
            var context = new ImportContext { StoreId = container.GetInstance<IChannelConfiguration>().StoreId, Group = "example" };
            var profilingItem = new RuntimeProfilingItem();

            container.GetInstance<ChannelStagingStep>().Execute(context, profilingItem);
            container.GetInstance<CatalogStagingStep>().Execute(context, profilingItem);

            // The cast works only because CreateContainer registers a concrete StagingRepository
            // instance. Any other IStagingRepository registration would make it throw
            // InvalidCastException.
            var documents = ((StagingRepository)container.GetInstance<IStagingRepository>()).Documents;
            foreach (var document in documents)
            {
                Console.WriteLine($"{document.Key} {document.Type} {document.Content}");
            }

            var serializedListings = SerializedListings(documents);
            var productListingRepository = container.GetInstance<IProductListingRepository>();
            productListingRepository.MarkListingsAsInProgress(serializedListings);
            productListingRepository.MarkListingsAsSuccess(serializedListings);
            // Each serialized set is a JSON array, so the total is the sum of their lengths. For
            // example, two sets holding three listings and one listing print 4.
            Console.WriteLine($"{serializedListings.Sum(x => JArray.Parse(x).Count)} listings published");
        }

        /// <summary>
        /// The container as the host builds it: what the host hands in, then the module's own
        /// registrations.
        /// </summary>
        public static Container CreateContainer(System.Configuration.Configuration configuration)
        {
            var channelConfiguration = new AppSettingsChannelConfiguration(configuration);
            var registration = new ProjectDependencyRegistration();
            return new Container(c =>
            {
                c.For<System.Configuration.Configuration>().Use(configuration);
                c.For<IChannelConfiguration>().Use(channelConfiguration);
                // One AppSettingsChannelConfiguration object serves both as the channel
                // configuration and as the language information.
                c.For<ILanguageInformation>().Use(channelConfiguration);
                c.For<ISerializer>().Use<NewtonsoftSerializer>();
                c.For<IStagingRepository>().Use(new StagingRepository());
                c.For<IDatabaseStagingSettings>().Use<DatabaseStagingSettings>();
                // The module registers after the host's entries. In StructureMap the last Use for
                // a type becomes its default, so if the module registers one of these types, its
                // registration replaces the host's.
                registration.RegisterDependenciesInGlobalContainer(c);
                registration.RegisterDependenciesInModuleContainer(new RegistrationContext(c));
            });
        }

        /// <summary>
        /// The serialized listing sets of each staged product document, one a language.
        /// </summary>
        public static string[] SerializedListings(IEnumerable<StagingDocument> documents)
        {
            // A product document whose JSON has no SerializedListings object throws here.
            // Otherwise each value of that object becomes one string of the result, so an object
            // with two entries adds two strings.
            return documents
                .Where(x => x.Type == StagingType.Product)
                .SelectMany(x => JObject.Parse(x.Content)["SerializedListings"].ToObject<Dictionary<string, string>>().Values)
                .ToArray();
        }
    }
}
