namespace Cocoon
{
    /// <summary>Log level of the library: a message shows when <c>current &lt;= level</c>.</summary>
    public static class LogFilter
    {
        /// <summary>Levels from the most verbose to the most severe.</summary>
        public enum FilterLevel
        {
            /// <summary>Protocol details.</summary>
            Developer,
            /// <summary>Debugging.</summary>
            Debug,
            /// <summary>Information.</summary>
            Info,
            /// <summary>Warnings.</summary>
            Warn,
            /// <summary>Errors.</summary>
            Error,
            /// <summary>Fatal errors.</summary>
            Fatal
        }

        /// <summary>The current level.</summary>
        public static FilterLevel current = FilterLevel.Error;

        /// <summary>True when developer messages show.</summary>
        public static bool logDev => current <= FilterLevel.Developer;

        /// <summary>True when debug messages show.</summary>
        public static bool logDebug => current <= FilterLevel.Debug;
    }
}
