/*
 * Exposes a ResourceManager for the error texts embedded in this assembly under the base name
 * Gartetix.GartetixX.Localization.Error.
 */
using System.Resources;

namespace Gartetix.GartetixX.Localization
{
    public static class ProLocalization
    {
        public static ResourceManager resManError { get; } = new ResourceManager("Gartetix.GartetixX.Localization.Error", typeof(ProLocalization).Assembly);
    }
}
