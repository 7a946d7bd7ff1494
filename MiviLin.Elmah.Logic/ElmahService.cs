/*
 * Base for the services: each one gets a data provider that is created lazily, plus two loggers.
 * One logger is shared and named for the generic base type, and the other is per instance and
 * named for T.
 */
using log4net;

namespace MiviLin.Elmah.Logic
{
    using MiviLin.Elmah.Data;

    public class ElmahService<T>
    {
        protected static readonly ILog _logger = LogManager.GetLogger(typeof(ElmahService<T>));

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private ElmahDataProvider _provider;

        public ElmahDataProvider Provider
        {
            get
            {
                // When no provider was set, a default one is created on the first read and reused
                // after that.
                return _provider ?? (_provider = new ElmahDataProvider());
            }
            protected set
            {
                _provider = value;
            }
        }

        protected ILog Log = LogManager.GetLogger(typeof(T));

    }

}
