using System;
namespace Intel.Cst.Client
{
    /// <summary>
    /// Represents the minimum SDK (backend) version on which the attribute is applicable. Used for feature/GET_OPTIONS evolution.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class MinSdkVersionAttribute : Attribute
    {
        /// <summary>
        /// Version text as given, for example "0.8.4", compared against the service SDK version to
        /// tell which fields an older backend can supply.
        /// </summary>
        public String MinSdkVersion { get; }

        public MinSdkVersionAttribute(String minSdkVersion)
        {
            MinSdkVersion = minSdkVersion;
        }
    }
}
