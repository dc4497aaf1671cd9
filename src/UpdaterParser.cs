/*
 * Turns command-line arguments into settings on an Updater. Each option is a Command whose handler
 * lambda writes straight into the Updater's connection info, drivers path, hidden flag, remote
 * process id, or into the UI culture. The conversion helpers log bad input, remember it in
 * mUnknownArg and return 0 instead of throwing. After Scan, the collected values are checked for
 * completeness, and help is printed for any error. A false return makes Updater exit with -2.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using ClientUpdateTool.CommandLine;
using System.Threading;
using System.Globalization;

namespace ClientUpdateTool
{
	internal class UpdaterParser
	{
		private Updater mUpdater;
		private string[] mArgs;
		/// <summary>
		/// Holds the last argument a helper could not convert; if it is non-null after scanning,
		/// help is shown.
		/// </summary>
		private string mUnknownArg = null;

		public UpdaterParser(string[] args, Updater updater)
		{
			mArgs = args;
			mUpdater = updater;
		}

		private int ConvertToProcessId(string arg)
		{
			try
			{
				// The unchecked cast wraps large values: "4294967295" becomes -1. Negative or
				// non-numeric input falls to the catch and yields 0, which StartUpdate treats as
				// no remote process.
				return unchecked((int)Convert.ToUInt32(arg, 10));
			}
			catch (Exception exc)
			{
				Logger.Error(exc, "Parse");
				mUnknownArg = arg;
				return 0;
			}
		}

		private uint ConvertToUint32(string arg) 
		{
			try
			{
				return Convert.ToUInt32(arg, 10);
			}
			catch (Exception exc )
			{
				Logger.Error(exc, "Parse");
				mUnknownArg = arg;
				return 0;
			}
		}

		private uint ConvertToIPAddress(string arg)
		{
			try
			{
				uint address;
				// A plain decimal number is taken as the raw address value.
				if (uint.TryParse(arg, out address))
				{
					return address;
				}

				System.Net.IPAddress ipAddress = System.Net.IPAddress.Parse(arg);
				if (ipAddress.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
					throw new FormatException($"{arg} is not an IPv4 address");
				return BitConverter.ToUInt32(ipAddress.GetAddressBytes(), 0);
			}
			catch (Exception exc)
			{
				Logger.Error(exc, "Parse");
				mUnknownArg = arg;
				return 0;
			}
		}

		public bool ParseCommandLine()
		{
			bool showHelp = false;
			// Counts the -y and -x options: "-y 95" alone gives 1 and fails the check, while "-y
			// 95 -x 0" gives 2 and passes.
			int usbArgCount = 0;
			List<Command> commands = new List<Command>
			{
				new Command {
					ShortName = "-h",
					LongName = "--help",
					Description = "show command line help",
					Handler = (arg) => { showHelp = true; }
				},
				new Command {
					ShortName = "-i",
					LongName = "--ipv4",
					Argument = string.Empty,
					Description = "IPv4 address of the device to be updated",
					Handler = (arg) => 
					{ 
						mUpdater.ConnectionInfo.mIpV4Address = ConvertToIPAddress(arg);
						// Both the IPv4 and the USB handlers set the connection type, so the last
						// such option on the command line decides it.
						mUpdater.ConnectionInfo.mConnectionType = VUpdateConnectionType.IPv4;
					}
				},
				new Command {
					ShortName = "-y",
					LongName = "--usbtype",
					Argument = string.Empty,
					Description = "USB type of the device to be updated (VN8900=45, VN8800=95)",
					Handler = (arg) =>
					{
						mUpdater.ConnectionInfo.mUsbHwType = ConvertToUint32(arg);
						mUpdater.ConnectionInfo.mConnectionType = VUpdateConnectionType.USB;
						usbArgCount++;
					}
				},
				new Command {
					ShortName = "-x",
					LongName = "--usbindex",
					Argument = string.Empty,
					Description = "USB index of the device to be updated (look local driver setup, 1 connected device then index is 0)",
					Handler = (arg) =>
					{
						mUpdater.ConnectionInfo.mUsbHwIndex = ConvertToUint32(arg);
						mUpdater.ConnectionInfo.mConnectionType = VUpdateConnectionType.USB;
						usbArgCount++;
					}
				},
				new Command {
					ShortName = "-d",
					LongName = "--hidden",
					Description = "client update tool runs without gui elements",
					Handler = (arg) => { mUpdater.RunHidden = true; }
				},
				new Command {
					ShortName = "-p",
					LongName = "--path",
					Argument = string.Empty,
					Description = "path to update files",
					Handler = (arg) => { mUpdater.VtpDriversPath = arg; }
				},
				new Command {
					ShortName = "-r",
					LongName = "--remote",
					Argument = string.Empty,
					Description = "process id of remote process",
					Handler = (arg) => { mUpdater.RemoteProcessId = ConvertToProcessId(arg); }
				},
				new Command {
					ShortName = "-l",
					LongName = "--locale",
					Argument = string.Empty,
					Description = "two letter ISO language name",
					Handler = (arg) => {
						// Sets the UI culture for the current thread and as the default for
						// threads created later.
						Thread.CurrentThread.CurrentUICulture = new CultureInfo(arg);
						CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo(arg);
					}
				}
			};
			Parser parser = new Parser(commands);

			bool parserSucceeded = parser.Scan(mArgs);

			if (parserSucceeded)
			{
				if (mUnknownArg != null)
				{
					Logger.Error("Unknown argument" + mUnknownArg, "Parse");
					Console.WriteLine("Unknown argument: " + mUnknownArg);
					showHelp = true;
				}
				
			}
			else
			{
				Logger.Error(parser.ErrorText, "Parse");
				Console.WriteLine(parser.ErrorText);
				showHelp = true;
			}

			// The path is required; IPv4 needs a nonzero address, and the USB type and index
			// options must come in pairs.
			if (string.IsNullOrEmpty(mUpdater.VtpDriversPath)
			|| (mUpdater.ConnectionInfo.mConnectionType == VUpdateConnectionType.IPv4 && mUpdater.ConnectionInfo.mIpV4Address == 0)
			|| (mUpdater.ConnectionInfo.mConnectionType == VUpdateConnectionType.USB  && (usbArgCount % 2) == 1))
			{
				Logger.Error("missing arguments, connection and path are necessary", "Parse");
				Console.WriteLine("missing arguments, connection and path are necessary");
				showHelp = true;
			}
				

			if (showHelp)
			{
				Console.WriteLine(parser.GetHelpText());
			}
			// Returns false whenever help was printed, including for an explicit -h.
			return !showHelp;
		}
	}
}
