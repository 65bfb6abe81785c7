/*
 * Names the categories and actions that tag traced setup events. Their names are written into the
 * log as text, so renaming a member changes the logged words.
 */
namespace Setup.Utilites.Tracing
{
    class Enum
    {
        public enum EventCategory
        {
            Install_SW,
            Uninstall_SW
        }

        public enum EventAction
        {
            Exception,
            Start_Download,
            Download_Failed,
            Download_Successful,
            Install_Finished,
            Install_Failed,
            Start_Application,
            Start_Application_Failed
        }
    }
}
