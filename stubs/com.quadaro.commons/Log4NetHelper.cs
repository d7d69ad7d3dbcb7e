// Stand-in for the maker's com.quadaro.commons library: hands out a log4net logger that writes to
// the console unless the program has configured log4net itself.
using log4net;
using log4net.Config;
using log4net.Repository;

namespace com.quadaro.commons
{
    public class Log4NetHelper
    {
        private static readonly ILog log;

        static Log4NetHelper()
        {
            ILoggerRepository repository = LogManager.GetRepository(typeof(Log4NetHelper).Assembly);

            if (repository.Configured == false)
            {
                BasicConfigurator.Configure(repository);
            }

            log = LogManager.GetLogger(typeof(Log4NetHelper));
        }

        public static ILog LogInstance
        {
            get
            {
                return log;
            }
        }
    }
}
