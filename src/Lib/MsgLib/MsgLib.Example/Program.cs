using System;
using System.Linq;

namespace ObneRex
{
	// MsgLib.Example.exe <to> <msg_id> [token value]...
	// sends message msg_id of MsgXML.xml to <to>, over the SMTP server named in App.config
	public class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.WriteLine("usage: MsgLib.Example.exe <to> <msg_id> [token value]...");
				// exit code 2 means bad arguments, 1 a message that was refused, 0 sent; any other
				// exception leaves Main unhandled.
				return 2;
			}
			// templates are found relative to the current directory: use the program's own folder
			Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
			try
			{
				MsgModule.Send(args[0], args[1], args.Skip(2).ToArray());
				Console.WriteLine("sent");
				return 0;
			}
			catch (ObneRexException msg_exp)
			{
				Console.WriteLine(msg_exp.Message);
				return 1;
			}
		}
	}
}
