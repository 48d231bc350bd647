// Stand-in for the host's serialization model library: the argument guard its callers chain on.
using System;

namespace Sitecore.DevEx
{
    public static class ObjectExtensions
    {
        public static T ThrowIfNull<T>(this T value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }

            return value;
        }
    }
}
