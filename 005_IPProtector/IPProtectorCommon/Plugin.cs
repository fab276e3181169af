using IPProtectorCommon.Tools;
using System.Threading.Tasks;

namespace IPProtectorCommon
{
    public enum PluginState
    {
        Enabled,
        Disabled
    }

    /// <summary>
    /// The kinds of listed files; the numbers are the ids the server sends as fileLogicTypeId.
    /// </summary>
    public enum DictionaryLogicType
    {
        Assembly = 1,
        Starter = 2
    }

    /// <summary>
    /// What the application offers a plugin.
    /// </summary>
    public interface IPluginHost
    {
        ILogger Logger { get; }

        void PluginAction(object sender, object args);

        void SelectPlugin(object param = null);

        void ProceedTask(Task task);
    }

    /// <summary>
    /// Base of the plugins that the application loads from its listed assemblies.
    /// </summary>
    public abstract class Plugin
    {
        public abstract PluginState State { get; set; }

        public abstract void Init(IPluginHost host);

        /// <summary>
        /// The state is a boolean: true when the licence is PRO.
        /// </summary>
        public abstract void SetPro(object state);
    }
}
