using Docker.Core.BackendAPI;
using Docker.Core.Di;

namespace Docker.Core.Features
{
    [ImplementedBy(typeof(Installer))]
    public interface IInstaller
    {
        FeatureCheckResult GetFeatureReport(WindowsFeature[] features);
    }
}
