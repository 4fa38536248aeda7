using System;
using System.Collections.Generic;
using System.IO;
using Common.Services;
using Common.Services.Interfaces;
using CommonServiceLocator;
using SQLite.Net.Platform.XamarinAndroid;

namespace Tests.Fakes
{
    /// <summary>
    /// Builds a SQliteService on a fresh SQLite file in a temporary folder. SQliteService takes its
    /// IDatabaseRoot from ServiceLocator, so for its construction the locator answers with that
    /// folder; the previous locator is put back afterwards.
    /// </summary>
    public class TestDatabase : ServiceLocatorImplBase, IDatabaseRoot
    {
        public TestDatabase()
        {
            DatabaseRoot = Path.Combine(Path.GetTempPath(), "gallenix-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DatabaseRoot);
        }

        public string DatabaseRoot { get; private set; }

        public SQliteService Open(IAccountService accountService)
        {
            var previous = ServiceLocator.IsLocationProviderSet ? ServiceLocator.Current : null;
            ServiceLocator.SetLocatorProvider(() => this);
            try
            {
                return new SQliteService(new SQLitePlatformAndroid(), accountService);
            }
            finally
            {
                ServiceLocator.SetLocatorProvider(() => previous);
            }
        }

        protected override object DoGetInstance(Type serviceType, string key)
        {
            return serviceType == typeof(IDatabaseRoot) ? this : null;
        }

        protected override IEnumerable<object> DoGetAllInstances(Type serviceType)
        {
            return new object[0];
        }
    }
}
