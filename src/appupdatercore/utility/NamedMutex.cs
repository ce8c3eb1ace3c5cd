using System.Security.AccessControl;
using System.Threading;

namespace appupdatercore.utility
{
    public class NamedMutex
    {
        private Mutex mutex;
        private bool mutexWasCreated;
        private string m_MutexName = "";

        /// <summary>
        /// Returns true only when this call created the mutex, and the calling thread then owns it.
        /// It returns false when a mutex with that name already exists.
        /// </summary>
        public bool Lock(string name)
        {
            bool error = false;
            m_MutexName = name;

            // OpenExisting will attempt to open the existing named mutex.
            // it throws an exception if the mutex does not already exist.
            // -- http://msdn.microsoft.com/en-us/library/system.threading.mutex.openexisting.aspx
            try
            {
                mutex = Mutex.OpenExisting(m_MutexName);
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // if the MUTEX does not exist an exception is thrown. 
                // if we know the mutex does not exist, we can initialize it to not fail.

                error = true;
            }
            catch (System.UnauthorizedAccessException)
            {
            }
            
            // This branch is also reached after UnauthorizedAccessException. It returns the field
            // as it stands, which is false unless an earlier Lock created a mutex and UnLock was
            // not called.
            if (!error)
            {
                // if OpenExisting did not fail, return mutexWasCreated, which will be false.
                return mutexWasCreated;
            }
            
            var mutexSecurity = new MutexSecurity();
            
            // initiallyOwned is true, so ownership is taken at creation. If another process
            // creates the name between the two calls, mutexWasCreated comes back false.
            mutex = new Mutex(true, m_MutexName, out mutexWasCreated, mutexSecurity);

            // if the mutex was successfully created, mutexWasCreated will be true.
            return mutexWasCreated;
        }

        public void UnLock()
        {
            // Only a created mutex is owned here. ReleaseMutex must run on the thread that called
            // Lock.
            if (mutexWasCreated)
            {
                mutex.ReleaseMutex();
            }

            if (mutex != null)
                mutex.Close();

            mutexWasCreated = false;
            mutex = null;
        }
    }
}
