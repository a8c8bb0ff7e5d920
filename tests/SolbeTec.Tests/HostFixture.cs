using System;
using System.IO;
using SolbeTec.Example;
using Xunit;

namespace SolbeTec.Tests
{
    /// <summary>
    /// 004's services are process-wide, so every test class shares one started host.
    /// </summary>
    public sealed class HostFixture : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "solbetec-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));

        public HostFixture()
        {
            Directory.CreateDirectory(Root);
            Host.Start(Root);
        }

        public void Dispose()
        {
            Host.Stop();
        }
    }

    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostFixture>
    {
    }
}
