/*
 * Declares a configuration that validates itself and returns a success flag with a message.
 */
using Intel.Cst.Client;
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using Intel.Cst.Core.Bus;


namespace Intel.Cst.Core.Conf
{
    internal interface IConfig
    {
        Tuple<bool, string> Validate();
    }
}
