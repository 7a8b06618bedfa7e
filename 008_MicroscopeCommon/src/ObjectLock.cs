namespace MicroscopeCommon
{
    /// <summary>
    /// Class which exposes methods for locking and unlocking implemented using Monitor object.
    /// </summary>
    public class ObjectLock
    {
        private object objectLock = new object();


        /// <summary>
        /// Every Lock call must be paired with Unlock on the same thread, or Monitor.Exit throws
        /// SynchronizationLockException.
        /// </summary>
        public void Lock()
        {
            System.Threading.Monitor.Enter(objectLock);
        }

        public void Unlock()
        {
            System.Threading.Monitor.Exit(objectLock);
        }
    }
}
