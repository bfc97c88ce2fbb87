/*
 * Describes a text input box by its name, title, description and link.
 */
using System;

namespace ZentaRia.RSS
{
    public interface IRssTextInput
    {
        string Description { get; set; }
        Uri Link { get; set; }
        string Name { get; set; }
        string Title { get; set; }
    }
}
