using System;
using System.Collections.Generic;
using System.IO;
using Addon;
using Xunit;

/// <summary>
/// Records each event it hears in Log as "Name event", then throws when Throws is set.
/// </summary>
public class Probe : CPlugin
{
	/// <summary>
	/// Static and shared by all Probe instances, so entries from several plugins interleave in call
	/// order.
	/// </summary>
	public static List<string> Log = new List<string>();
	public string Name = "";
	public bool Throws;
	public string BanXuid;
	public ChatType Chat;

	private void Note(string what)
	{
		Probe.Log.Add(this.Name + " " + what);
		if (this.Throws)
		{
			throw new InvalidOperationException(what);
		}
	}

	public override void OnServerLoad() { this.Note("load"); }
	public override void OnMapChange() { this.Note("map " + this.GetDvar("mapname")); }
	public override void OnFastRestart() { this.Note("restart"); }
	public override void OnServerFrame() { this.Note("frame"); }

	/// <summary>
	/// Logs directly instead of through Note, so a plugin with Throws set still answers ban checks.
	/// </summary>
	public override string OnCheckBan(string xuid)
	{
		Probe.Log.Add(this.Name + " ban " + xuid);
		return xuid == this.BanXuid ? "banned by " + this.Name : null;
	}

	public override void OnPlayerConnect(ServerClient Client)
	{
		this.Note("connect " + Client.Name + " " + Client.XUID + " " + Client.Ping + " " + Client.Rate + " " + Client.ClientNum);
	}

	public override ChatType OnSay(string Message, ServerClient Client)
	{
		this.Note("say " + Client.Name + " " + Message);
		// When Throws is set, Note throws before this return, so that plugin's Chat never reaches
		// the caller.
		return this.Chat;
	}
}

/// <summary>
/// Counts its loads in dvar plugin_loads; the first test finds it in a copy of this assembly in plugins/.
/// </summary>
public class CountingPlugin : CPlugin
{
	public override void OnServerLoad() { this.SetDvar("plugin_loads", this.GetDvar("plugin_loads") + "1"); }
}

/// <summary>
/// Each test starts a fresh stand-in server in an empty folder, as the server stand-in does, with
/// the given plugins loaded after it in order.
/// </summary>
public unsafe class JobTests
{
	private readonly StringWriter console = new StringWriter();
	/// <summary>
	/// Never passed to Start, so it hears no events; it only reaches dvars, clients and commands.
	/// </summary>
	private readonly Probe plugin = new Probe();

	public JobTests()
	{
		Probe.Log.Clear();
		Module1.MapRunning = 0;
		// Only the pointers are cleared; records from earlier tests would otherwise still show as
		// connected.
		Array.Clear(Module1.Clients, 0, Module1.Clients.Length);
		Console.SetOut(this.console);
		// Relative paths such as plugins/ resolve inside this test's own folder.
		string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		Directory.CreateDirectory(folder);
		Directory.SetCurrentDirectory(folder);
	}

	private static void Start(params CPlugin[] plugins)
	{
		PluginCode.Initialize();
		foreach (CPlugin script in plugins)
		{
			PluginCode.LoadPlugin(script);
		}
	}

	[Fact]
	public void InitializeLoadsPluginsAndSkipsFilesThatAreNoAssembly()
	{
		Directory.CreateDirectory("plugins");
		// The copy holds CountingPlugin, so plugin_loads reading "1" shows it loaded once, and the
		// text file beside it did not stop loading.
		File.Copy(typeof(CountingPlugin).Assembly.Location, "plugins/Counting.dll");
		File.WriteAllText("plugins/notes.dll", "not an assembly");
		Start();
		PluginCode.TriggerServerLoad();
		Assert.Equal("1", this.plugin.GetDvar("plugin_loads"));
	}

	[Fact]
	public void ResolveAssemblyBindsAddonAndLoadedNamesAndSkipsOtherFiles()
	{
		Directory.CreateDirectory("plugins");
		File.WriteAllText("plugins/notes.dll", "not an assembly");
		Assert.Same(typeof(CPlugin).Assembly, PluginCode.ResolveAssembly(null, new ResolveEventArgs("addon")));
		Assert.Same(typeof(CPlugin).Assembly, PluginCode.ResolveAssembly(null, new ResolveEventArgs(typeof(CPlugin).Assembly.FullName)));
		Assert.Null(PluginCode.ResolveAssembly(null, new ResolveEventArgs("Missing, Version=1.0.0.0")));
	}

	[Fact]
	public void ServerEventsReachPluginsInLoadOrderPastOneThatThrows()
	{
		Start(new Probe { Name = "a" }, new Probe { Name = "x", Throws = true }, new Probe { Name = "b" });
		PluginCode.TriggerServerLoad();
		Module1.Execute("map mp_one");
		this.plugin.ServerCommand("fast_restart");
		PluginCode.TriggerServerFrame();
		// Plugin x throws at every event, yet b still logs after it each time.
		Assert.Equal(new[] { "a load", "x load", "b load", "a map mp_one", "x map mp_one", "b map mp_one", "a restart", "x restart", "b restart", "a frame", "x frame", "b frame" }, Probe.Log);
	}

	[Fact]
	public void BanCheckDecidesBeforeConnect()
	{
		Start(new Probe { Name = "a" }, new Probe { Name = "b", BanXuid = "bad" }, new Probe { Name = "c", BanXuid = "bad" });
		Module1.Execute("map mp_one");
		Probe.Log.Clear();
		Module1.Execute("connect 2 Mallory bad 80 20000");
		// Plugin c is never asked, because b's reason already decided, and no connect event
		// follows.
		Assert.Equal(new[] { "a ban bad", "b ban bad" }, Probe.Log);
		Assert.Contains("Mallory rejected: banned by b", this.console.ToString());
		// Connect returns before storing the record, so slot 2 stays empty.
		Assert.Null(this.plugin.GetClient(2));
		Probe.Log.Clear();
		Module1.Execute("connect 2 Alice 0110000100000001 50 25000");
		Assert.Equal(new[] { "a ban 0110000100000001", "b ban 0110000100000001", "c ban 0110000100000001", "a connect Alice 0110000100000001 50 25000 2", "b connect Alice 0110000100000001 50 25000 2", "c connect Alice 0110000100000001 50 25000 2" }, Probe.Log);
	}

	[Fact]
	public void FirstDecidingChatTypeWinsPastOneThatThrows()
	{
		Start(new Probe { Name = "a" }, new Probe { Name = "x", Throws = true, Chat = ChatType.ChatAll }, new Probe { Name = "b", Chat = ChatType.ChatNone }, new Probe { Name = "c", Chat = ChatType.ChatAll });
		Module1.Execute("connect 0 Alice x1 50 25000");
		Probe.Log.Clear();
		Module1.Execute("say 0 hello there");
		// Plugin a's default Chat and x's throw decide nothing; b's ChatNone decides, so c is
		// skipped and the line prints as hidden.
		Assert.Equal(new[] { "a say Alice hello there", "x say Alice hello there", "b say Alice hello there" }, Probe.Log);
		Assert.Contains("(hidden) Alice: hello there", this.console.ToString());
	}

	[Fact]
	public void SetDvarThenGetDvarThroughTheConsole()
	{
		this.plugin.SetDvar("sv_hostname", "My  Server");
		Assert.Equal("My  Server", this.plugin.GetDvar("sv_hostname"));
		Assert.Equal("", this.plugin.GetDvar("no_such_dvar"));
	}

	[Fact]
	public void ClientsKeepSlotGapsAndNeedARunningMap()
	{
		Start();
		Module1.Execute("connect 0 Alice x1 50 25000");
		// Module1.Connect fills slot 0 without checking MapRunning, yet the plugin sees no clients
		// while no map runs.
		Assert.Null(this.plugin.GetClient(0));
		Assert.Null(this.plugin.GetClients());
		Module1.Execute("map mp_one");
		Module1.Execute("connect 3 Bob x2 30 25000");
		// After the map starts, the record stored earlier in slot 0 appears next to Bob's in slot
		// 3, and the empty slots between them are left out.
		Assert.Equal(new[] { 0, 3 }, this.plugin.GetClients().ConvertAll(client => client.ClientNum));
		Assert.Equal("Bob", this.plugin.GetClient(3).Name);
		Assert.Null(this.plugin.GetClient(1));
		// Index 18 is one past the 18 slots and is expected to read as null.
		Assert.Null(this.plugin.GetClient(18));
	}
}
