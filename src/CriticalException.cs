using System;

namespace PelveRix
{
    /// <summary>
    /// Thrown when a call cannot go on at all, such as a file persistence that has no path.
    /// </summary>
    [Serializable]
    public class CriticalException :Exception
    {
        public CriticalException (string message) : base (message)
        {
        }
    }
}
