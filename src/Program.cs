/*
 * Entry point that runs an Updater on the command-line arguments and returns its result code as
 * the process exit code.
 */
using System;
using System.Windows;

namespace ClientUpdateTool
{
	class Program
	{
		[STAThread]
		static int Main(string[] args)
		{
			Logger.Info("Start update via command line", "Start");

			Updater updater = new Updater();

			int result = updater.StartUpdaterViaCmd(args);

			return result;
		}
	}
}
