/*
 * Gives each test its own copy of the example's setup. The constructor copies the sample channel
 * database and a rewritten connector config into a new temporary folder, then builds the example's
 * container from that config. Tests run import steps against one shared context and read or edit
 * the copied channel row. Dispose stops the listener and deletes the folder.
 */
using System;
using System.Configuration;
using System.IO;
using ChannelDatabaseServer;
using Microsoft.Dynamics.Commerce.Runtime.Data;
using Prinerio.Storefront.Connector.Common.Staging;
using Prinerio.Storefront.Connector.Diagnostics;
using StructureMap;

namespace Prinerio.Storefront.Connector.AX2012CU12.Tests
{
    /// <summary>
    /// The module as the example starts it, on a copy of the sample channel database in a
    /// temporary folder, with the SQL Server stand-in listening on a free port.
    /// </summary>
    public sealed class TestHost : IDisposable
    {
        public const long ChannelId = 5637144592;

        /// <summary>
        /// The port this listener reports is written into the config below, so each host's
        /// connector talks to its own listener.
        /// </summary>
        private readonly TdsListener _listener = new TdsListener(0);
        private readonly string _directory = Directory.CreateTempSubdirectory().FullName;

        public TestHost(Func<string, string> editConfig = null)
        {
            DatabasePath = Path.Combine(_directory, "channel.json");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "channel.json"), DatabasePath);
            // Both Replace literals must match the sample config's text exactly; otherwise the
            // config is left unchanged and the container uses the sample's server or database.
            var config = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "connector.config"))
                .Replace("127.0.0.1,14330", $"127.0.0.1,{_listener.Port}")
                .Replace("example/channel.json", DatabasePath);
            var configPath = Path.Combine(_directory, "connector.config");
            // editConfig receives the text after the port and path are rewritten, so tests can
            // change other settings on top.
            File.WriteAllText(configPath, editConfig == null ? config : editConfig(config));
            Configuration = ConfigurationManager.OpenMappedExeConfiguration(
                new ExeConfigurationFileMap { ExeConfigFilename = configPath }, ConfigurationUserLevel.None);
            Container = Example.Program.CreateContainer(Configuration);
        }

        public string DatabasePath { get; }
        public System.Configuration.Configuration Configuration { get; }
        public Container Container { get; }
        public ImportContext Context { get; } = new ImportContext { StoreId = ChannelId.ToString() };
        /// <summary>
        /// The cast throws InvalidCastException if the container resolves IStagingRepository to any
        /// other type.
        /// </summary>
        public StagingRepository Staged => (StagingRepository)Container.GetInstance<IStagingRepository>();

        public void Run<TStep>() where TStep : IImportStep
        {
            Container.GetInstance<TStep>().Execute(Context, new RuntimeProfilingItem());
        }

        public ChannelRow Channel()
        {
            return ChannelDatabase.Load(DatabasePath).Channel(ChannelId);
        }

        public void Edit(Action<ChannelRow> edit)
        {
            ChannelDatabase.Update(DatabasePath, database => edit(database.Channel(ChannelId)));
        }

        public void Dispose()
        {
            _listener.Dispose();
            Directory.Delete(_directory, true);
        }
    }
}
