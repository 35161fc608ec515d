using System;

namespace Selmelia.Modules
{
    /// <summary>The features that views check through App.FeatureAccessManager.</summary>
    public enum AppFeature
    {
        ImageUpscale
    }
}

namespace Selmelia.Utilities
{
    /// <summary>
    /// Answers App.FeatureAccessManager checks from the licence level through FeatureAccessPolicy.
    /// A feature it does not know is refused.
    /// </summary>
    public sealed class FeatureAccessManager
    {
        public bool CheckAccess(Selmelia.Modules.AppFeature feature) => feature switch
        {
            // Same rule as the image tab's upscaler: the Quality model needs its tier, the Fast
            // model is open to every tier.
            Selmelia.Modules.AppFeature.ImageUpscale => FeatureAccessPolicy.IsAllowed(
                string.Equals(UserSettings.LoadSettings()?.UpscaleModel, "Quality", StringComparison.OrdinalIgnoreCase)
                    ? SelmeliaFeature.UpscaleQuality
                    : SelmeliaFeature.UpscaleFast),
            _ => false
        };
    }
}
