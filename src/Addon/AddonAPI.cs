/*
 * Lets managed plugins see the dedicated server's native state and sends server events to them.
 * PluginCode.Initialize must run first. It hooks assembly resolution, creates the plugin list and
 * loads DLLs from the plugins folder, and LoadPlugin adds each plugin instance to that list. The
 * Trigger methods then walk the list in load order, passing either plain values or ServerClient
 * snapshots copied from native client records. Plugins call back into the server through CPlugin's
 * dvar and client helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Resources;
using System.Windows.Forms;

namespace Addon
{
	/// <summary>
	/// Snapshot of one client whose values are copied out of native memory once, by SetInformation,
	/// and do not follow later changes on the server.
	/// </summary>
	public class ServerClient
	{
		private string _Name;
		private string _XUID;
		private int _ClientNum;
		private int _Ping;
		private int _Rate;

		internal ServerClient()
		{
		}

		/// <summary>
		/// Reads the record at fixed byte offsets. The name is the null-terminated ANSI string at
		/// its start, the XUID is the string at offset 133228 with surrounding whitespace trimmed,
		/// and ping and rate are the 32-bit ints at offsets 80 and 100. Client must point to a live
		/// record.
		/// </summary>
		internal unsafe void SetInformation(ConnectionInfo_t* Client, int ClientNum)
		{
			this._Name = new string((sbyte*)Client);
			this._XUID = new string((sbyte*)((byte*)Client + 133228)).Trim();
			this._ClientNum = ClientNum;
			this._Ping = *(int*)((byte*)Client + 80);
			this._Rate = *(int*)((byte*)Client + 100);
		}

		public string Name
		{
			get { return this._Name; }
		}

		public string XUID
		{
			get { return this._XUID; }
		}

		public int ClientNum
		{
			get { return this._ClientNum; }
		}

		public int Ping
		{
			get { return this._Ping; }
		}

		public int Rate
		{
			get { return this._Rate; }
		}
	}

	public abstract partial class CPlugin
	{
		public virtual ChatType OnSay(string Message, ServerClient Client)
		{
			return ChatType.ChatContinue;
		}

		public virtual void OnPlayerConnect(ServerClient Client)
		{
		}

		public virtual string OnCheckBan(string xuid)
		{
			return null;
		}

		public virtual void OnServerFrame()
		{
		}

		public virtual void OnServerLoad()
		{
		}

		public virtual void OnMapChange()
		{
		}

		public virtual void OnFastRestart()
		{
		}

		/// <summary>
		/// Shows a blocking "Server Error" box such as "Foo(): ERROR:\nMsg" for Function "Foo".
		/// Critical errors and exceptions use their own heading and then end the whole server
		/// process with exit code 0.
		/// </summary>
		public void ServerError(ErrorType error, string Message, string Function)
		{
			switch (error)
			{
				case ErrorType.ErrorNormal:
					System.Windows.Forms.MessageBox.Show(Function + "(): ERROR:\n" + Message, "Server Error");
					break;
				case ErrorType.ErrorCritical:
					System.Windows.Forms.MessageBox.Show(Function + "(): FATAL ERROR:\n" + Message, "Server Error");
					Module1.ExitProcess(0);
					break;
				case ErrorType.ErrorException:
					System.Windows.Forms.MessageBox.Show(Function + "(): EXCEPTION OCCURED:\n" + Message, "Server Error");
					Module1.ExitProcess(0);
					break;
			}
		}

		public string GetDvar(string Dvar)
		{
			unsafe
			{
				string retValue;
				// The name passes through an unmanaged ANSI buffer that is freed right after the
				// lookup, and a null result becomes an empty string.
				sbyte* dvarName = (sbyte*)Marshal.StringToHGlobalAnsi(Dvar).ToPointer();
				sbyte* dvarValue = Module1.GetDvarValue(dvarName);
				Marshal.FreeHGlobal((IntPtr)dvarName);
				if (dvarValue == null)
				{
					retValue = "";
				}
				else
				{
					retValue = new string(dvarValue);
				}
				return retValue;
			}
		}

		public void SetDvar(string Dvar, string Value)
		{
			// For example, Dvar "x" and Value "1" send the command "x 1".
			this.ServerCommand(Dvar + " " + Value);
		}

		public void ServerCommand(string Command)
		{
			unsafe
			{
				// The command passes through an unmanaged ANSI buffer to the server's console,
				// which runs it before the buffer is freed.
				sbyte* command = (sbyte*)Marshal.StringToHGlobalAnsi(Command).ToPointer();
				Module1.ExecuteCommand(command);
				Marshal.FreeHGlobal((IntPtr)command);
			}
		}

		public ServerClient GetClient(int ClientNum)
		{
			unsafe
			{
				// Numbers of 18 and up, a zero result from IsMapRunning, or an empty slot all give
				// null.
				if (ClientNum >= 18 || Module1.IsMapRunning() == 0)
				{
					return null;
				}
				ServerClient retValue = null;
				ConnectionInfo_t* clientInfo = Module1.GetCIClientByNum(ClientNum);
				if (clientInfo == null)
				{
					return null;
				}
				retValue = new ServerClient();
				retValue.SetInformation(clientInfo, ClientNum);
				return retValue;
			}
		}

		public unsafe List<ServerClient> GetClients()
		{
			List<ServerClient> Return_Value = null;
			ServerClient TClient = null;
			if (Module1.IsMapRunning() == 0)
			{
				return null;
			}
			Return_Value = new List<ServerClient>();
			ConnectionInfo_t* clientInfo = null;
			// Scans all 18 slots and skips empty ones, so ClientNum values can have gaps: clients
			// in slots 0 and 3 give a two-item list numbered 0 and 3. A zero IsMapRunning result
			// returns null instead of an empty list.
			for (int clientNum = 0; clientNum < 18; clientNum = clientNum + 1)
			{
				clientInfo = Module1.GetCIClientByNum(clientNum);
				if (clientInfo == null)
				{
					continue;
				}
				TClient = new ServerClient();
				TClient.SetInformation(clientInfo, clientNum);
				Return_Value.Add(TClient);
			}
			return Return_Value;
		}
	}

	internal partial class PluginCode
	{
		/// <summary>
		/// Holds the plugins in load order. It is null until Initialize runs, so LoadPlugin and
		/// every Trigger method depend on Initialize being called first.
		/// </summary>
		private static List<CPlugin> _plugins;

		static PluginCode()
		{
			_plugins = null;
		}

		internal static void LoadPlugins()
		{
			PluginCode.LoadAssemblies("plugins", "*.dll");
		}

		public static void Initialize()
		{
			AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(PluginCode.ResolveAssembly);
			_plugins = new List<CPlugin>();
			PluginCode.LoadPlugins();
		}

		/// <summary>
		/// Loads each file of Folder that matches Pattern and hands one new instance of each
		/// non-abstract CPlugin subclass in it to LoadPlugin. Files that cannot be loaded as
		/// assemblies are skipped, as in ResolveAssembly, and a missing folder loads nothing.
		/// </summary>
		internal static void LoadAssemblies(string Folder, string Pattern)
		{
			if (!Directory.Exists(Folder))
			{
				return;
			}
			foreach (string pluginFile in Directory.GetFiles(Folder, Pattern))
			{
				Assembly pluginAssembly = null;
				try
				{
					pluginAssembly = Assembly.LoadFile(new FileInfo(pluginFile).FullName);
				}
				catch (Exception)
				{
					continue;
				}
				foreach (Type pluginType in pluginAssembly.GetTypes())
				{
					if (pluginType.IsSubclassOf(typeof(CPlugin)) && !pluginType.IsAbstract)
					{
						PluginCode.LoadPlugin((CPlugin)Activator.CreateInstance(pluginType));
					}
				}
			}
		}

		public static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
		{
			// Any requested name containing "addon" gets this assembly, so plugins built against
			// the API bind to the running host.
			if (args.Name.Contains("addon"))
			{
				return Assembly.GetExecutingAssembly();
			}

			foreach (Assembly loadedAssembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				if (loadedAssembly.FullName == args.Name)
				{
					return loadedAssembly;
				}
			}

			// As a last resort, compares the assembly name of each file in the plugins folder,
			// relative to the current directory. Files that cannot be read as assemblies throw and
			// are skipped.
			foreach (string pluginFile in Directory.GetFiles("plugins"))
			{
				try
				{
					string fullPath = new FileInfo(pluginFile).FullName;
					if (AssemblyName.GetAssemblyName(fullPath).FullName == args.Name)
					{
						return Assembly.LoadFile(fullPath);
					}
				}
				catch (Exception)
				{
				}
			}

			return null;
		}

		public static void LoadPlugin(CPlugin script)
		{
			PluginCode._plugins.Add(script);
		}

		public static unsafe void TriggerConnect(ConnectionInfo_t* Client, int ClientNum)
		{
			// One snapshot is shared by every plugin, and each plugin's exceptions are swallowed
			// so a failing plugin never stops the rest. The other Trigger methods follow this same
			// pattern.
			ServerClient TClient = null;
			TClient = new ServerClient();
			TClient.SetInformation(Client, ClientNum);
			foreach (CPlugin TPlugin in PluginCode._plugins)
			{
				try
				{
					TPlugin.OnPlayerConnect(TClient);
				}
				catch (Exception)
				{
				}
			}
		}

		public static unsafe ChatType TriggerSay(sbyte* Message, ConnectionInfo_t* Client, int ClientNum)
		{
			// The first plugin to answer other than ChatContinue decides, and later plugins are
			// not asked.
			ChatType TChatType = ChatType.ChatContinue;
			string TMessage = new string(Message);
			ServerClient TClient = new ServerClient();
			TClient.SetInformation(Client, ClientNum);
			foreach (CPlugin TPlugin in PluginCode._plugins)
			{
				try
				{
					TChatType = TPlugin.OnSay(TMessage, TClient);
				}
				catch (Exception)
				{
				}
				if (TChatType != ChatType.ChatContinue)
				{
					return TChatType;
				}
			}
			return ChatType.ChatContinue;
		}

		public static unsafe string TriggerBanCheck(sbyte* XUID)
		{
			string TRetText = null;
			string TXUID = new string(XUID);
			// The first plugin to return a non-null result decides, and later plugins are not
			// asked. With no try/catch here, an exception from OnCheckBan leaves this method.
			foreach (CPlugin TPlugin in PluginCode._plugins)
			{
				TRetText = TPlugin.OnCheckBan(TXUID);
				if (TRetText != null)
				{
					return TRetText;
				}
			}
			return null;
		}

		public static void TriggerServerFrame()
		{
			foreach (CPlugin TPlugin in PluginCode._plugins)
			{
				try
				{
					TPlugin.OnServerFrame();
				}
				catch (Exception)
				{
				}
			}
		}

		public static void TriggerServerLoad()
		{
			foreach (CPlugin TPlugin in PluginCode._plugins)
			{
				try
				{
					TPlugin.OnServerLoad();
				}
				catch (Exception)
				{
				}
			}
		}

		public static void TriggerMapChange()
		{
			foreach (CPlugin TPlugin in PluginCode._plugins)
			{
				try
				{
					TPlugin.OnMapChange();
				}
				catch (Exception)
				{
				}
			}
		}

		public static void TriggerFastRestart()
		{
			foreach (CPlugin TPlugin in PluginCode._plugins)
			{
				try
				{
					TPlugin.OnFastRestart();
				}
				catch (Exception)
				{
				}
			}
		}
	}
}
