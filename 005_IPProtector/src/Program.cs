/*
 * Runs the entry point in a single-threaded COM apartment and passes the command-line arguments
 * unchanged to IPProtector.App.Main.
 */
using System;
using System.Runtime.CompilerServices;

internal class Program
{
	[MethodImpl(MethodImplOptions.NoInlining)]
	[STAThread]
	public static void Main(string[] args)
	{
		IPProtector.App.Main(args);
	}
}
