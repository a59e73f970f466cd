using System;

namespace SaveIt
{
    /// <summary>
    /// Marks a type whose instances load deferred, like components: a caller sets the instance
    /// and waits for it instead of having the context create one.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class DeferredLoadAttribute : Attribute
    {
    }
}
