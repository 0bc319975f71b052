using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Base of a driver that finds devices: it reports them through onAdd and onUpdate, and its
    /// problems through onError, onException and onInvalidLogin.
    /// </summary>
    public class SOLNOTECBaseActions : IDisposable
    {
        public Action<string> onConsole = null;
        public Action<string> onError = null;
        public Action<string, Exception> onException = null;
        public Action<SOLNOTECBaseDevice> onAdd = null;
        public Action<SOLNOTECBaseDevice> onUpdate = null;
        public Action onInvalidLogin = null;

        public SOLNOTECBaseActions()
        {
        }

        public virtual void Dispose()
        {
        }
    }
}
