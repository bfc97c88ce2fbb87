/*
 * Groups four settable values: a success flag, a message, a result count and any data.
 */
using System;

namespace ZentaRia.Net
{
    public struct JSonResponse
    {
        public Boolean success { get; set; }

        public String message { get; set; }

        public int results { get; set; }

        public object data { get; set; }
    }
}
