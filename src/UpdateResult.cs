/*
 * Converts an update return code into a success rating, a log text, a user message and a message
 * box icon. Every helper branches on the same code values, so a new code needs a case in ToString
 * and may change the outcome of Succeeded, ToMessage and ToSeverity.
 */
using System.Windows;
using ClientUpdateTool.Properties;

namespace ClientUpdateTool
{
    /// <summary>
    /// Texts and ratings of the codes that the update returns; 0 and 1 (canceled before the start)
    /// count as success.
    /// </summary>
    static class UpdateResult
    {
        public static bool Succeeded(int result)
        {
            return result == 0 || result == 1;
        }

        public static bool Failed(int result)
        {
            return !Succeeded(result);
        }

        public static string ToString(int result)
        {
            string text;
            switch (result)
            {
                case 0: text = "ok"; break;
                case 1: text = "canceled before start"; break;
                case -1: text = "no valid update tool in the driver folder"; break;
                case -2: text = "command line error"; break;
                case -3: text = "no connection"; break;
                case -4: text = "updater app not installed"; break;
                case -5: text = "updater app not uninstalled"; break;
                case -6: text = "update not started or failed"; break;
                case -8: text = "query, listing or prepare failed"; break;
                case -11: text = "update not possible"; break;
                case -12: text = "required file missing in the driver folder"; break;
                case -13: text = "control server too old"; break;
                default: text = "unknown error"; break;
            }
            // The number is always kept in front of the text. For example, ToString(-13) gives
            // "-13 (control server too old)". A code with no case, such as -7 or 2, gives "unknown
            // error".
            return $"{result} ({text})";
        }

        public static string ToMessage(int result)
        {
            if (result == 0)
                return Resources.UpdateResultSucceeded;
            if (result == 1)
                return Resources.UpdateResultCanceled;
            // Any code other than 0 and 1 is formatted into the failure resource through ToString,
            // so the user sees both the number and its text.
            return string.Format(Resources.UpdateResultFailed, ToString(result));
        }

        public static MessageBoxImage ToSeverity(int result)
        {
            if (result == 0)
                return MessageBoxImage.Information;
            // Code 1 gives a warning. Every other nonzero code gives an error icon, including
            // positive codes with no case.
            return result == 1 ? MessageBoxImage.Warning : MessageBoxImage.Error;
        }
    }
}
