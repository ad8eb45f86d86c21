/*
 * Holds one lazily created instance with no state. SessionManager locks on it, so token fetches
 * for all partitions and all SessionManager objects run one at a time.
 */
using System;

namespace Belnetia.Pridavex.Data.UnityApi
{
    public sealed class AuthTokenSingleton
    {
        #region Singleton implementation

        private static AuthTokenSingleton _instance = null;
        private static readonly object _initializationLock = new Object();

        private AuthTokenSingleton() { }

        public static AuthTokenSingleton Instance
        {
            get
            {
                if (_instance == null)
                {
                    // The second null check inside the lock stops two threads that both saw null
                    // from each creating an instance.
                    lock (_initializationLock)
                    {
                        if (_instance == null)
                        {
                            _instance = new AuthTokenSingleton();
                        }
                    }
                }
                return _instance;
            }
        }
        #endregion
    }
}
