/*
 * Caches one value of T that the subclass recomputes once it expires. The subclass supplies the
 * lock and GetValue, and GetValue reports the next expiration along with the value.
 */
using System;

namespace ZentaRia.Data
{
    public abstract class CacheBase<T>
    {
        protected abstract object ObtainLock { get; }
        protected abstract T GetValue(out DateTime expiration);
        

        public CacheBase()
        {
            // MinValue is always in the past, so the first read of Value calls GetValue.
            _expiration = DateTime.MinValue;
        }

        public CacheBase(T value, DateTime expiration)
        {
            this._value = value;
            this._expiration = expiration;
        }

        private DateTime _expiration;
        private T _value;

        public DateTime Expiration { get { return _expiration; } }

        public bool IsExpired { get { return _expiration < DateTime.Now; } }

        public T Value
        {
            get
            {
                if (IsExpired)
                {
                    // The check is repeated inside the lock because another reader may have
                    // refreshed the value while this one was waiting.
                    lock (ObtainLock)
                    {
                        if (IsExpired)
                        {
                            // The new expiration is set only once the new value is in place, so no
                            // other reader takes the old value for fresh.
                            DateTime expiration;
                            _value = GetValue(out expiration);
                            _expiration = expiration;
                        }
                    }
                }
                return _value;
            }
        }
    }
}
