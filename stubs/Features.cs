// Stand-in for Windows' optional features, a host that does not exist here: it holds no feature
// enabled and reports the asked ones against that.
using System.Linq;
using Docker.Core.BackendAPI;

namespace Docker.Core.Features
{
    public class Installer : IInstaller
    {
        private readonly WindowsFeature[] _enabled = new WindowsFeature[0];

        public FeatureCheckResult GetFeatureReport(WindowsFeature[] features)
        {
            return new FeatureCheckResult { Enabled = features.Intersect(_enabled).ToArray(), Missing = features.Except(_enabled).ToArray() };
        }
    }
}
