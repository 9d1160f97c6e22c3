using System;
using System.ComponentModel.Composition;
using System.Text.RegularExpressions;
using WDTransport.Factories;
using WDTransport.Functions;
using WDTransportLocal.Factories;
using WDTransportLocal.Functions;

namespace TestCloud
{
    // A cloud device for the tests: "cloud:<path>" is <path> under the folder $TESTCLOUD_ROOT, kept by the local
    // transport; the root of every such path is "cloud:".
    [Export(typeof(ISessionFactory))]
    [ExportMetadata("TransportType", "^cloud:")]
    [ExportMetadata("IsCloudDevice", "True")]
    public class CloudSessionFactory : ISessionFactory
    {
        public ISession CreateSession(string path, string configPath)
        {
            return new CloudSession(Environment.GetEnvironmentVariable("TESTCLOUD_ROOT"));
        }
    }

    public class CloudSession : LocalSession, ISession
    {
        public CloudSession(string root) : base(root)
        {
        }

        public new IPath PathHelper { get; } = new CloudPath();
    }

    public class CloudPath : LocalPath
    {
        static readonly Regex Root = new Regex("^cloud:");

        protected override Regex RootExpression { get { return Root; } }
    }
}
