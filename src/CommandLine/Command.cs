using System;

namespace ClientUpdateTool.CommandLine
{
    /// <summary>
    /// One command line option as the Parser matches and describes it.
    /// </summary>
    class Command
    {
        public string ShortName { get; set; }

        public string LongName { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Null when the command takes no value; empty when it takes one without a default;
        /// otherwise the default shown in the help text.
        /// </summary>
        public string Argument { get; set; }

        /// <summary>
        /// Called with the command's value, or null when it takes none.
        /// </summary>
        public Action<string> Handler { get; set; }
    }
}
