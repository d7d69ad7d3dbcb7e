// Stand-in for the maker's com.quadaro.commons library: the delegate type PelveRix uses.
namespace com.quadaro.commons
{
    public class DelegateUtils
    {
        /// <summary>
        /// A call with no parameters and no result.
        /// </summary>
        public delegate void NoParameter();
    }
}
