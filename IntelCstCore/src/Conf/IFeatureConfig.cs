/*
 * Declares a cloneable, self-validating feature configuration that converts to and from a client
 * FeatureSetting, applies a single property change and returns a config, and can normalize itself.
 */
using Intel.Cst.Client;
using System;
using System.Reflection;

namespace Intel.Cst.Core.Conf
{

    [Obfuscation(Exclude = true)]
    internal interface IFeatureConfig : IConfig, ICloneable
    {
        FeatureSetting AsClientFeatureSetting();
        IFeatureConfig UpdateOptionFromFeatureProperty(FeatureProperty featureProperty, object propertyValue);
        void SetFromClientFeatureSetting(FeatureSetting settings);
        void Normalize();
    }
}
