/*
 * Shared host that forwards plugin actions and plugin selection to whoever subscribes to its two
 * events, exposes the common logger and runs tasks on the UI thread.
 */
using IPProtectorCommon;
using IPProtectorCommon.Tools;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace IPProtector.Models
{
    class PluginHost : IPProtectorCommon.IPluginHost
    {
        public event Action<object, object> OnPluginAction;
        public event Action<object> OnSelectPlugin;

        protected static PluginHost instance;

        private ILogger logger;
        public ILogger Logger { get => logger; private set => logger = value; }


        public void PluginAction(object sender, object args)
        {
            // With no subscribers, the call is dropped.
            if(OnPluginAction != null)
            {
                OnPluginAction(sender, args);
            }
        }
        public void SelectPlugin(object param = null)
        {
            if(OnSelectPlugin != null)
            {
                OnSelectPlugin(param);
            }
        }

        public static PluginHost Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new PluginHost();
                }
                return instance;
            }
        }
        private PluginHost()
        {
            Logger = global::IPProtectorCommon.Tools.Logger.Instance;
        }

        public void ProceedTask(Task task) {
            // Runs synchronously on the dispatcher of the first open window: the task is started
            // and waited for there, so the caller blocks until it finishes. The task must not
            // already be started, and at least one window must be open.
            Application.Current.Windows[0].Dispatcher.Invoke(new Action(() =>
            {
                task.Start();
                task.Wait();
            }));
        }
    }
}
