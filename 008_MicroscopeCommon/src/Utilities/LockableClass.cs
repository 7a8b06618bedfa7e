namespace MicroscopeCommon.Utilities
{
    /// <summary>
    /// Class which exposes methods for locking and unlocking implemented using Monitor object.
    /// </summary>
    public class LockableClass
    {
        private object objectLock = new object();


        /// <summary>
        /// Every Lock call must be paired with Unlock on the same thread, otherwise Monitor.Exit
        /// throws.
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
