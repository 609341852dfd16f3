using System;

// Runs hex bytecode with the numbers that follow as long arguments and prints the result.
public static class Program
{
	public static int Main(string[] args)
	{
		if (args.Length == 0)
		{
			Console.Error.WriteLine("usage: dotnet run --project example -- HEX [numbers...]");
			return 2;
		}
		object[] arguments = new object[args.Length - 1];
		for (int i = 1; i < args.Length; i++)
		{
			arguments[i - 1] = long.Parse(args[i]);
		}
		BytecodeInterpreter interpreter = new BytecodeInterpreter(Convert.FromHexString(args[0]), typeof(object).Module);
		Console.WriteLine(interpreter.Run(arguments));
		return 0;
	}
}
