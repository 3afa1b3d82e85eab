using System;
using Newtonsoft.Json.Linq;

namespace Ipf
{
    /// <summary>
    /// Disposing releases the client. Each member forwards to one native call, and failures surface
    /// as IpfException. A delegate given to RegisterEvent must stay referenced until
    /// UnregisterEvent is called with that same instance. For the SetValue overloads, C# resolution
    /// sends int and uint arguments to the long overload, because a signed target beats an unsigned
    /// one. So SetValue(p, 5u) calls SetValue(string, long), while SetValue(p, 5UL) reaches the
    /// ulong overload. A float argument goes to the double overload, and a literal 1 never reaches
    /// the bool overload. context defaults to IntPtr.Zero and is handed back unchanged to the
    /// callback side.
    /// </summary>
    public interface IIpfEfClient : IDisposable
    {
        /// <summary>
        /// Queries nodes describing the given topic path corresponding to IPF system.
        /// </summary>
        /// <param name="path">PW tree node path(s) separated by ';'.</param>
        /// <returns>An array of Json objects. Each array element describes the node corresponding to given path.</returns>
        /// <exception cref="IpfException">Thrown if the parameter is invalid, or the IPF has failed to get the node. Check the contents of Message parameter.</exception>
        JArray QueryNode(string path);

        /// <summary>
        /// Gets the node describing the given topic path of IPF.
        /// </summary>
        /// <param name="path">PW tree node path.</param>
        /// <returns>A Json object describing the node corresponding to given path.</returns>
        /// <exception cref="IpfException">Thrown if the parameter is invalid, or the IPF has failed to get the node. Check the contents of Message parameter.</exception>
        JToken GetNode(string path);
        
        /// <summary>
        /// Gets an JSON array of IP Fabric Properties (constant-value pairs).
        /// </summary>
        /// <param name="propertiesConfig">Properties config string</param>
        /// <returns>An JSON array of properties.</returns>
        /// <exception cref="IpfException">Thrown if the parameter is invalid, or the IPF has failed to get the node. Check the contents of Message parameter.</exception>
        JToken GetProperties(string propertiesConfig = "");

        /// <summary>
        /// Gets the node value describing the given topic path of IPF.
        /// </summary>
        /// <param name="path">PW tree node path.</param>
        /// <returns>A Json value describing the node corresponding to given path.</returns>
        /// <exception cref="IpfException">Thrown if the parameter is invalid, or the IPF has failed to get the node. Check the contents of Message parameter.</exception>
        JToken GetValue(string path);

        /// <summary>
        /// Gets the data description node of a specified node in a schema type.
        /// </summary>
        /// <param name="path">PW tree node path.</param>
        /// <param name="schemaType">Data or event or command or result.</param>
        /// <returns>A Json object.</returns>
        /// <exception cref="IpfException">Thrown if the parameter is invalid, or the IPF has failed to get the node. Check the contents of Message parameter.</exception>
        JObject GetSchema(string path, SchemaType schemaType);

        /// <summary>
        /// Executes a method corresponding to a given path and command.
        /// </summary>
        /// <param name="path">PW tree node path.</param> <param name="commandObject">An array containing the command object.</param>
        /// <returns>A Json object.</returns>
        /// <exception cref="IpfException">Thrown if the parameter is invalid, or the IPF has failed to get the node. Check the contents of Message parameter.</exception>
        JObject ExecuteCommand(string path, JObject commandObject);

        /// <summary>
        /// Registers a Callback event for specified node type.
        /// </summary>
        /// <param name="path">PW tree node path.</param> <param name="cb">A Callback Event Handler</param> 
        /// <param name="context">Optional event context (default value is nullptr).</param> 
        /// <param name="eventData">Optional event setting (default value is nullptr).</param> 
        /// <exception cref="IpfException">Thrown if the parameter is invalid, or the IPF has failed to get the node. Check the contents of Message parameter.</exception>
        void RegisterEvent(string path, EventCallbackDelegate cb, IntPtr context = default(IntPtr), JObject eventData = null);

        /// <summary>
        /// Unregisters a Callback event for specified node type.
        /// </summary>
        /// <param name="path">PW tree node path.</param> <param name="cb">A Callback Event Handler</param> 
        /// <exception cref="IpfException">Thrown if the parameter is invalid, or the IPF has failed to get the node. Check the contents of Message parameter.</exception>
        void UnregisterEvent(string path, EventCallbackDelegate cb);

        /// <summary>
        /// Sets the value of a node, overload 1.
        /// </summary>
        /// <param name="path">PW tree node path.</param>
        /// <param name="value">value to be set.</param>
        /// <exception cref="IpfException">Thrown if the parameter is invalid, or the IPF has failed to get the node. Check the contents of Message parameter.</exception>
        void SetValue(string path, long value);
        
        /// <summary>
        /// Sets the value of a node, overload 2.
        /// </summary>
        /// <param name="path">PW tree node path.</param> 
        /// <param name="value">value to be set.</param>
        /// <exception cref="IpfException">Thrown if the parameter is invalid, or the IPF has failed to get the node. Check the contents of Message parameter.</exception>
        void SetValue(string path, ulong value);
        
        /// <summary>
        /// Sets the value of a node, overload 3.
        /// </summary>
        /// <param name="path">PW tree node path.</param> 
        /// <param name="value">value to be set.</param>
        /// <exception cref="IpfException">Thrown if the parameter is invalid, or the IPF has failed to get the node. Check the contents of Message parameter.</exception>
        void SetValue(string path, bool value);
        
        /// <summary>
        /// Sets the value of a node, overload 4.
        /// </summary>
        /// <param name="path">PW tree node path.</param> 
        /// <param name="value">value to be set.</param>
        /// <exception cref="IpfException">Thrown if the parameter is invalid, or the IPF has failed to get the node. Check the contents of Message parameter.</exception>
        void SetValue(string path, double value);
        
        /// <summary>
        /// Sets the value of a node, overload 5.
        /// </summary>
        /// <param name="path">PW tree node path.</param> 
        /// <param name="value">value to be set.</param>
        /// <exception cref="IpfException">Thrown if the parameter is invalid, or the IPF has failed to get the node. Check the contents of Message parameter.</exception>
        void SetValue(string path, string value);

        /// <summary>
        /// Gets the capabilities of a node.
        /// </summary>
        /// <param name="path">PW tree node path.</param>
        /// <returns>A Json object describing the node capabilities corresponding to given path.</returns>
        /// <exception cref="IpfException">Thrown if the parameter is invalid, or the IPF has failed to get the node. Check the contents of Message parameter.</exception>
        JToken GetCapabilities(string path);
    }
}
