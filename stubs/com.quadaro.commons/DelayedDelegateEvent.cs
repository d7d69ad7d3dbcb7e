// Stand-in for the maker's com.quadaro.commons library: calls a delegate once, after a delay, on
// a thread of its own.
using System;
using System.Threading;

namespace com.quadaro.commons
{
    public class DelayedDelegateEvent
    {
        protected bool background;

        /// <summary>
        /// A background worker does not keep the process from ending.
        /// </summary>
        public DelayedDelegateEvent(bool background)
        {
            this.background = background;
        }

        public Delegate Target { get; set; }

        public object[] Parameters { get; set; }

        /// <summary>
        /// Returns at once; after the given milliseconds Target is called with Parameters, as they
        /// were at this call, on a new thread with the given name.
        /// </summary>
        public void Delay(string name, int milliseconds)
        {
            Delegate target = Target;
            object[] parameters = Parameters;

            Thread worker = new Thread(() =>
            {
                Thread.Sleep(milliseconds);
                target.DynamicInvoke(parameters);
            });

            worker.Name = name;
            worker.IsBackground = background;
            worker.Start();
        }
    }
}
