// Stand-in for the licence source. No licence source (file, key or server) can be had here, so
// this always refuses: filling start answers 412 LicenseNotFoundException. Nothing may make it pass.
using Sakura.Modules.App.Interfaces;

namespace Sakura.Modules.App.Services;

public class LicenseService : ILicenseService
{
    public bool IsLicenseCorrect()
    {
        return false;
    }

    public uint? GetLicenseId()
    {
        return null;
    }
}
