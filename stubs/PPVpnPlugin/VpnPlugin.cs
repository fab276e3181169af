// Stand-in for the product's VPN plugin PPVpnPlugin.dll, which cannot be had here. It opens no
// tunnel: it keeps its state and the PRO flag and tells the host's logger what it was asked.
using IPProtectorCommon;

namespace PPVpnPlugin
{
    public class VpnPlugin : Plugin
    {
        private IPluginHost host;
        private PluginState state = PluginState.Disabled;

        public bool IsPro { get; private set; }

        public override PluginState State
        {
            get { return state; }
            set
            {
                state = value;
                Log("state set to " + value);
            }
        }

        public override void Init(IPluginHost host)
        {
            this.host = host;
            Log("initialized");
        }

        public override void SetPro(object state)
        {
            IsPro = (bool)state;
            Log("PRO set to " + IsPro);
        }

        private void Log(string message)
        {
            if (host != null)
                host.Logger.LogInfo("PPVpnPlugin: " + message);
        }
    }
}
