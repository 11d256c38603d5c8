/*
 * Stands in for the game's dedicated server, which is not rebuilt here: it loads the plugins, fires
 * the load event, then runs each console line from standard input, each followed by one frame.
 */
using System;
using Addon;

internal static class Program
{
	private static void Main()
	{
		PluginCode.Initialize();
		PluginCode.TriggerServerLoad();
		string line;
		while ((line = Console.ReadLine()) != null)
		{
			try
			{
				Module1.Execute(line);
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
			}
			PluginCode.TriggerServerFrame();
		}
	}
}
