/*
 * Pairs a sequence of category strings with an optional domain Uri.
 */
using System;
using System.Collections.Generic;

namespace ZentaRia.RSS
{
    public interface IRssCategory
    {
        IEnumerable<string> Categories { get; set; }
        Uri Domain { get; set; }
    }
}
