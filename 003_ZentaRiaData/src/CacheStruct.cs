/*
 * Pairs a cached DataSet with the time it expires.
 */
using System;

namespace ZentaRia.Data
{
    struct CacheStruct
    {
        public System.Data.DataSet Data;
        public System.DateTime Expiration;
    }
}
