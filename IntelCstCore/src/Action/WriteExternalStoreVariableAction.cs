/*
 * Describes writing one typed value under a namespace and key of the WelnobexDataVault store, with
 * a persistence flag. The constructor checks both enums and checks the value's type against
 * KeyMap, so Value always matches its key.
 */
using System;
using System.ComponentModel;
using Intel.Cst.Core.Util;
using static Intel.Cst.Core.Util.WelnobexDataVault;

namespace Intel.Cst.Core.Action;

/// <summary>
/// Represents an <see cref="AbstractAction"/> to write value into system store.
/// </summary>
internal class WriteExternalStoreVariableAction : AbstractAction
{
    public readonly DvNamespace RootPath;
    public readonly DvKey Key;
    public readonly object Value;
    public readonly bool Persistent;

    public WriteExternalStoreVariableAction(Type sourceFeatureType, DvNamespace rootPath, DvKey key, object value, bool persistent, IClock clock = null)
        : base(sourceFeatureType, clock)
    {
        if (!Enum.IsDefined(typeof(DvNamespace), rootPath))
        {
            throw new InvalidEnumArgumentException(nameof(rootPath), (int)rootPath, typeof(DvNamespace));
        }
        if (!Enum.IsDefined(typeof(DvKey), key))
        {
            throw new InvalidEnumArgumentException(nameof(key), (int)key, typeof(DvKey));
        }
        // The runtime type must equal the KeyMap entry exactly, so a boxed int for a key mapped to
        // long, or a subclass, is rejected. Value must also be non-null for GetType to run.
        if (KeyMap[key].Item2 != value.GetType())
        {
            throw new ArgumentException($"Type {value.GetType()} is not valid for key {key}!");
        }

        RootPath = rootPath;
        Key = key;
        Value = value;
        Persistent = persistent;
    }

    public override string ToString()
    {
        string baseStr = base.ToString();
        // Persistent prints as p, otherwise np.
        return baseStr + $"[/{RootPath}/{Key} {(Persistent ? "p" : "np")} = {Value}]";
    }
}
