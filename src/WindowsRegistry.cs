/*
 * Reads service settings from HKLM\SOFTWARE\OmniaWCMService\<section> through one shared instance,
 * and the lock serialises reads from the task threads. A missing subkey or value gives null, so
 * callers that call ToString on the result get an exception.
 */
using Microsoft.Win32;

namespace OmniaWCMService
{
    public enum WindowsRegistrySections
    {
        WcmService
    }

    public class WindowsRegistry
    {
        public static WindowsRegistry Instance { get; } = new WindowsRegistry();

        private readonly object _lockRegistry = new object();

        private WindowsRegistry()
        {
        }

        public object GetKey(WindowsRegistrySections section, string name)
        {
            lock (_lockRegistry)
            {
                // The enum value is formatted as its name, so the path ends in \WcmService.
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OmniaWCMService\" + section))
                {
                    return key?.GetValue(name);
                }
            }
        }
    }
}
