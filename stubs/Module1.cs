/*
 * Stand-in for the dedicated server's native side, not the real server. It holds the natives that
 * src/ calls, the stand-in server's state (dvars, 18 client slots, whether a map runs) and its
 * console command executor, which stubs/Server feeds and CPlugin.ServerCommand reaches.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Addon;

/// <summary>
/// A client record, laid out where ServerClient.SetInformation reads it.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 133292)]
internal unsafe struct ConnectionInfo_t
{
	[FieldOffset(0)]
	public fixed sbyte Name[80];
	[FieldOffset(80)]
	public int Ping;
	[FieldOffset(100)]
	public int Rate;
	[FieldOffset(133228)]
	public fixed sbyte XUID[64];
}

internal static unsafe class Module1
{
	/// <summary>
	/// Dvar values as ANSI strings in unmanaged memory, each kept alive until it is replaced.
	/// </summary>
	internal static Dictionary<string, IntPtr> Dvars = new Dictionary<string, IntPtr>();
	internal static ConnectionInfo_t*[] Clients = new ConnectionInfo_t*[18];
	internal static int MapRunning;

	internal static sbyte* GetDvarValue(sbyte* name)
	{
		IntPtr value;
		return Module1.Dvars.TryGetValue(new string(name), out value) ? (sbyte*)value : null;
	}

	internal static int IsMapRunning()
	{
		return Module1.MapRunning;
	}

	internal static ConnectionInfo_t* GetCIClientByNum(int clientNum)
	{
		return Module1.Clients[clientNum];
	}

	internal static void ExitProcess(int exitCode)
	{
		Environment.Exit(exitCode);
	}

	internal static void CopyNativeValueA(std.NativeCopyValueA* target, std.NativeCopyValueA* source)
	{
		*target = *source;
	}

	internal static void CopyNativeValueB(std.NativeCopyValueB* target, std.NativeCopyValueB* source)
	{
		*target = *source;
	}

	internal static void CopyNativeValueC(std.NativeCopyValueC* target, std.NativeCopyValueC* source)
	{
		*target = *source;
	}

	internal static void CopyNativeValueD(std.NativeCopyValueD* target, std.NativeCopyValueD* source)
	{
		*target = *source;
	}

	internal static void CopyNativeValue28(std.NativeValue28* target, std.NativeValue28* source)
	{
		*target = *source;
	}

	internal static void DestroyNativeValue28(std.NativeValue28* target)
	{
		*target = default(std.NativeValue28);
	}

	internal static void ExecuteCommand(sbyte* command)
	{
		Module1.Execute(new string(command));
	}

	/// <summary>
	/// Runs one console line: map, fast_restart, connect, say, or a dvar to set or print.
	/// </summary>
	internal static void Execute(string line)
	{
		string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
		if (words.Length == 0)
		{
			return;
		}
		string rest = line.Trim().Substring(words[0].Length).Trim();
		switch (words[0])
		{
			case "map":
				Module1.SetDvar("mapname", words[1]);
				Module1.MapRunning = 1;
				PluginCode.TriggerMapChange();
				break;
			case "fast_restart":
				PluginCode.TriggerFastRestart();
				break;
			case "connect":
				Module1.Connect(int.Parse(words[1]), words[2], words[3], int.Parse(words[4]), int.Parse(words[5]));
				break;
			case "say":
				Module1.Say(int.Parse(words[1]), rest.Substring(words[1].Length).Trim());
				break;
			default:
				IntPtr value;
				if (words.Length > 1)
				{
					Module1.SetDvar(words[0], rest);
				}
				else if (Module1.Dvars.TryGetValue(words[0], out value))
				{
					Console.WriteLine(words[0] + " is \"" + new string((sbyte*)value) + "\"");
				}
				else
				{
					Console.WriteLine("unknown dvar " + words[0]);
				}
				break;
		}
	}

	private static void SetDvar(string name, string value)
	{
		IntPtr oldValue;
		if (Module1.Dvars.TryGetValue(name, out oldValue))
		{
			Marshal.FreeHGlobal(oldValue);
		}
		Module1.Dvars[name] = Marshal.StringToHGlobalAnsi(value);
	}

	/// <summary>
	/// Builds the record and asks the ban check first: a reason is printed and the slot is not
	/// filled, else the record fills the slot and the plugins hear of the connect.
	/// </summary>
	private static void Connect(int slot, string name, string xuid, int ping, int rate)
	{
		ConnectionInfo_t* client = (ConnectionInfo_t*)Marshal.AllocHGlobal(sizeof(ConnectionInfo_t));
		*client = default(ConnectionInfo_t);
		Module1.CopyAnsi(name, client->Name, 80);
		Module1.CopyAnsi(xuid, client->XUID, 64);
		client->Ping = ping;
		client->Rate = rate;
		string reason = PluginCode.TriggerBanCheck(client->XUID);
		if (reason != null)
		{
			Marshal.FreeHGlobal((IntPtr)client);
			Console.WriteLine(name + " rejected: " + reason);
			return;
		}
		Module1.Clients[slot] = client;
		PluginCode.TriggerConnect(client, slot);
	}

	private static void Say(int slot, string text)
	{
		ConnectionInfo_t* client = Module1.Clients[slot];
		if (client == null)
		{
			Console.WriteLine("no client in slot " + slot);
			return;
		}
		IntPtr message = Marshal.StringToHGlobalAnsi(text);
		ChatType chat = PluginCode.TriggerSay((sbyte*)message, client, slot);
		Marshal.FreeHGlobal(message);
		string said = new string(client->Name) + ": " + text;
		Console.WriteLine(chat == ChatType.ChatNone ? "(hidden) " + said : "[" + chat + "] " + said);
	}

	/// <summary>
	/// Copies the ANSI bytes of text into a zeroed buffer of size bytes, leaving its terminator.
	/// </summary>
	private static void CopyAnsi(string text, sbyte* target, int size)
	{
		byte[] bytes = Encoding.Default.GetBytes(text);
		Marshal.Copy(bytes, 0, (IntPtr)target, Math.Min(bytes.Length, size - 1));
	}
}
