/*
 * Records a setup event by writing its category, action and text as one line to the setup log,
 * through a single lazily created instance.
 */
namespace Setup.Utilites.Tracing
{
    internal class TracingUserAction
    {
        private static TracingUserAction _instance;

        private TracingUserAction()
        {
        }

        public static TracingUserAction Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lockInit)
                    {
                        if (_instance == null)
                        {
                            _instance = new TracingUserAction();
                        }
                    }
                }
                return _instance;
            }
        }

        public void SubmitAction(Enum.EventCategory category, Enum.EventAction action, string text)
        {
            // For example, Install_SW, Start_Download and "x" give the line "[Install_SW]
            // Start_Download: x".
            LogMessage.Write($"[{category}] {action}: {text}");
        }

        private static readonly object _lockInit = new object();
    }
}
