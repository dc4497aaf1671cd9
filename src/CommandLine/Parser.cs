/*
 * Builds column-aligned help text from a sequence of Command definitions, and scans program
 * arguments left to right, calling each matched command's Handler. Both paths walk the same
 * Commands sequence and match by exact ShortName or LongName. Help lines are padded to exactly
 * Width characters, so the builder length modulo Width gives the current column. NewLine and
 * IndentCol depend on that.
 */
using System.Collections.Generic;
using System.Text;

namespace ClientUpdateTool.CommandLine
{
    class Parser
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the CommandLine.Parser class.
        /// </summary>
        public Parser(IEnumerable<Command> commands)
        {
            // The sequence is enumerated again on every help pass and every lookup, so it must
            // yield the same commands each time.
            this.Commands = commands;
        }

        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// Gets a formatted description of the expected commands.
        /// </summary>
        public string GetHelpText()
        {
            // Keeps each command's left column between the two passes. Add throws if the same
            // Command instance appears twice in Commands.
            var cache = new Dictionary<Command, string>();
            this.Indent = 0;

            foreach (var command in this.Commands)
            {
                // A null Argument marks a flag. A non-null one means the command takes a value,
                // and a non-empty one is also shown as its default. For example, -o/--out with
                // Argument "x" gives "  -o [ --out ] arg (=x)", and with "" gives "  -o [ --out ]
                // arg".
                bool hasArg = command.Argument != null;
                bool hasDefault = !string.IsNullOrEmpty(command.Argument);
                string pattern = "  {0} [ {1} ]";

                if (hasArg)
                {
                    pattern += " arg";
                }
                if (hasDefault)
                {
                    pattern += " (={2})";
                }

                string left = hasDefault ? string.Format(pattern, command.ShortName, command.LongName, command.Argument) : string.Format(pattern, command.ShortName, command.LongName);
                this.Indent = System.Math.Max(this.Indent, left.Length);
                cache.Add(command, left);
            }

            // One extra column, so descriptions start at least one space past the longest left
            // column.
            this.Indent++;

            var sb = new StringBuilder();

            foreach (var command in this.Commands)
            {
                sb.Append(cache[command]);

                this.IndentCol(sb);

                var words = command.Description.Split(' ');
                var delimiter = string.Empty;

                foreach (var word in words)
                {
                    // Column plus word plus a space. A word that would reach column 80 wraps:
                    // column 70 and a 9-letter word give 80.
                    if ((sb.Length % Parser.Width) + word.Length + 1 >= Parser.Width)
                    {
                        this.NewLine(sb);
                        this.IndentCol(sb);
                        delimiter = string.Empty;
                    }

                    sb.Append(delimiter + word);
                    delimiter = " ";
                }

                this.NewLine(sb);
            }

            return sb.ToString();
        }
                
        /// <summary>
        /// Linear, case-sensitive search that returns the first command whose short or long name
        /// equals arg, or null.
        /// </summary>
        private Command FindCommand(string arg)
        {
            foreach (var command in Commands)
            {
                if (command.ShortName.Equals(arg) || command.LongName.Equals(arg))
                {
                    return command;
                }
            }
            return null;
        }

        /// <summary>
        /// Parses and executes each of its configured Command objects found in args.
        /// </summary>
        public bool Scan(string[] args)
        {
            string arg;
            int arg_count = args.Length;

            for (var i = 0; i < arg_count; i++)
            {
                var command = FindCommand(args[i]);

                if (command == null)
                {
                    this.ErrorText = string.Format("Unrecognized command \"{0}\".", args[i]);
                    return false;
                }

                arg = command.Argument;

                // if command expects an argument
                if (arg != null)
                {
                    // A value is missing when this is the last token or the next token is itself a
                    // command name, so {"-o", "-v"} fails instead of passing "-v" as the value.
                    bool isOutOfBounds = (i >= arg_count - 1);

                    if (isOutOfBounds || FindCommand(args[i + 1]) != null)
                    {
                        this.ErrorText = string.Format("Missing argument for command \"{0}\".", args[i]);
                        return false;
                    }

                    arg = args[++i];
                }

                // Handlers run as each token is parsed, so commands before a later error have
                // already executed. Flag commands receive null.
                command.Handler(arg);
            }

            return true;
        }

        #endregion Public Methods

        #region Properties

        /// <summary>
        /// Gets a string containing the most recent parse error.
        /// </summary>
        public string ErrorText
        {
            get;
            private set;
        }

        #endregion Properties

        #region Private Properties

        private int Indent
        {
            get;
            set;
        }

        private IEnumerable<Command> Commands
        {
            get;
            set;
        }

        #endregion Private Properties

        #region Private Methods

        /// <summary>
        /// Pads to column 79 and ends with '\n', so every finished line is exactly Width characters
        /// and the modulo arithmetic stays valid.
        /// </summary>
        private void NewLine(StringBuilder sb)
        {
            while ((sb.Length % Parser.Width) < Parser.Width - 1)
            {
                sb.Append(' ');
            }
            sb.Append('\n');
        }

        private void IndentCol(StringBuilder sb)
        {
            while ((sb.Length % Parser.Width) < this.Indent)
            {
                sb.Append(' ');
            }
        }

        #endregion Private Methods

        #region Fields

        private const int Width = 80;

        #endregion Fields
    }
}
