/*
 * Invokes each handler of a multicast delegate one at a time, marshalling onto the thread of a
 * handler whose target requires it.
 */
using System;
using System.ComponentModel;

namespace appupdatercore.utility
{
    public class ThreadingUtility
    {
        //some advice on http://stackoverflow.com/questions/8163576/invoke-event-in-c-sharp-code-and-receive-on-script/8163792#8163792
        public static void FireEventOnCallerThread(MulticastDelegate md, object[] args, bool blockIfAsync)
        {
            if (md == null) return;

            Delegate[] dArray = md.GetInvocationList();

            foreach (var item in dArray)
            {
                ISynchronizeInvoke target = item.Target as ISynchronizeInvoke;
                // Handlers on an ISynchronizeInvoke target that needs invoking are posted with
                // BeginInvoke; blockIfAsync makes the caller wait for each such call before moving
                // on.
                if (target != null && target.InvokeRequired)
                {
                    var aol = target.BeginInvoke(item, args);
                    if (blockIfAsync)
                    {
                        aol.AsyncWaitHandle.WaitOne();
                    }
                    continue;
                }

                // Other handlers, including static ones with no target, run on the current thread.
                // An exception thrown here stops the handlers after it.
                item.DynamicInvoke(args);
            }
        }
    }
}
