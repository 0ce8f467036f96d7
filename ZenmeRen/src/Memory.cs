/*
 * Forwards NLog events to native code: initialization opens a native log named after the current
 * process, then each event sends its level, the process name and the rendered text.
 */
using NLog;
using NLog.Targets;
using System.Diagnostics;

namespace ZenmeRen
{
    [Target("Memory")]
    public class Memory : TargetWithLayout
    {
        public Memory() { }

        protected override void InitializeTarget()
        {
            Wrapper.InitLogFile(Process.GetCurrentProcess().ProcessName);

            base.InitializeTarget();
        }

        protected override void Write(LogEventInfo logEvent)
        {
            var processName = Process.GetCurrentProcess().ProcessName;
            var message = Layout.Render(logEvent);

            Wrapper.Log(logEvent.Level.ToString(), processName, message);
        }
    }
}
