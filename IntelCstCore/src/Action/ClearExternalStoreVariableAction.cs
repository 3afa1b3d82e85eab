/*
 * Describes a request to clear one key under a namespace of the WelnobexDataVault store. The
 * constructor rejects undeclared enum values, so a handler only ever receives named namespace and
 * key pairs.
 */
using System;
using System.ComponentModel;
using Intel.Cst.Core.Util;
using static Intel.Cst.Core.Util.WelnobexDataVault;

namespace Intel.Cst.Core.Action;

/// <summary>
/// Represents an <see cref="AbstractAction"/> to clear value in system store.
/// </summary>
internal class ClearExternalStoreVariableAction : AbstractAction
{
    public readonly DvNamespace rootPath;
    public readonly DvKey key;

    public ClearExternalStoreVariableAction(Type sourceFeatureType, DvNamespace rootPath, DvKey key, IClock clock = null)
        : base(sourceFeatureType, clock)
    {
        // Enum.IsDefined fails for numeric casts such as (DvNamespace)99, which throw here before
        // any field is assigned.
        if(!Enum.IsDefined(typeof(DvNamespace), rootPath))
        {
            throw new InvalidEnumArgumentException(nameof(rootPath), (int)rootPath, typeof(DvNamespace));
        }
        if(!Enum.IsDefined(typeof(DvKey), key))
        {
            throw new InvalidEnumArgumentException(nameof(key), (int)key, typeof(DvKey));
        }

        this.rootPath = rootPath;
        this.key = key;
    }

    public override string ToString()
    {
        return base.ToString() + $"[/{rootPath}/{key}]";
    }
}
