using System;
using TestSupport;
using WebHandler;
using Xunit;

namespace WebHandler.Tests
{
    /// <summary>One stand-in for every test here; Config points at it and the tests run one at a time.</summary>
    public sealed class PortalFixture : IDisposable
    {
        public readonly StandIn Portal = new StandIn();
        public PortalFixture() { Config.LauncherAPIUrl = Portal.Base + "/api/launcher"; }
        public void Dispose() { Portal.Dispose(); }
    }

    [CollectionDefinition("portal")]
    public sealed class PortalCollection : ICollectionFixture<PortalFixture> { }
}
