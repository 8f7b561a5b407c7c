// A plain stand-in for the game server's plug-in API, not the server: only what the plug-in calls,
// and what the example server and the tests need to play the server's part.
using System;
using System.Collections.Generic;

namespace Terraria
{
	public class Main
	{
		public static Sign[] sign = new Sign[1000];
	}

	public class Sign
	{
		public int x, y;
		public string text;
	}

	public class MessageBuffer
	{
		public int whoAmI;
	}
}

namespace TerrariaApi.Server
{
	using Terraria;
	using TShockAPI;

	public class ApiVersionAttribute : Attribute
	{
		public ApiVersionAttribute(int major, int minor)
		{
		}
	}

	public abstract class TerrariaPlugin : IDisposable
	{
		protected TerrariaPlugin(Main game)
		{
		}

		public virtual string Name => "";
		public virtual string Author => "";
		public virtual string Description => "";
		public virtual Version Version => new Version(1, 0);

		public abstract void Initialize();

		protected virtual void Dispose(bool disposing)
		{
		}

		public void Dispose()
		{
			Dispose(true);
		}
	}

	public class HandlerCollection<T>
	{
		private readonly List<(TerrariaPlugin plugin, Action<T> handler)> handlers = new List<(TerrariaPlugin, Action<T>)>();

		public void Register(TerrariaPlugin plugin, Action<T> handler) => handlers.Add((plugin, handler));

		public void Deregister(TerrariaPlugin plugin, Action<T> handler) => handlers.Remove((plugin, handler));

		public void Invoke(T args)
		{
			foreach (var entry in handlers.ToArray())
				entry.handler(args);
		}
	}

	public class HookManager
	{
		public HandlerCollection<JoinEventArgs> ServerJoin { get; } = new HandlerCollection<JoinEventArgs>();
		public HandlerCollection<LeaveEventArgs> ServerLeave { get; } = new HandlerCollection<LeaveEventArgs>();
		public HandlerCollection<GetDataEventArgs> NetGetData { get; } = new HandlerCollection<GetDataEventArgs>();
	}

	public static class ServerApi
	{
		public static HookManager Hooks { get; } = new HookManager();
	}

	public class JoinEventArgs
	{
		public int Who;
	}

	public class LeaveEventArgs
	{
		public int Who;
	}

	public class GetDataEventArgs
	{
		public PacketTypes MsgID;
		public MessageBuffer Msg;
	}
}

namespace TShockAPI
{
	public enum PacketTypes
	{
		PlayerUpdate = 13,
		SignNew = 47
	}

	public class Logger
	{
		public void ConsoleError(string message, params object[] args) => Console.Error.WriteLine(message);
	}

	public static class TShock
	{
		public static string SavePath = "tshock";
		public static Logger Log { get; } = new Logger();
		public static TSPlayer[] Players = new TSPlayer[255];
	}

	public class TSPlayer
	{
		public static TSPlayer All { get; } = new TSPlayer(-1, "All");

		public TSPlayer(int index, string name)
		{
			Index = index;
			Name = name;
		}

		public int Index { get; }
		public string Name { get; }
		public int TileX { get; set; }
		public int TileY { get; set; }

		/// <summary>
		/// These print to standard output and ignore args, whereas TShock formats the message with
		/// args and sends it to the player as chat.
		/// </summary>
		public void SendErrorMessage(string message, params object[] args) => Console.WriteLine($"[{Name}] {message}");
		public void SendSuccessMessage(string message, params object[] args) => Console.WriteLine($"[{Name}] {message}");
		public void SendInfoMessage(string message, params object[] args) => Console.WriteLine($"[{Name}] {message}");

		/// <summary>
		/// Only converts the pixel arguments to tiles and prints a line; TShock's Teleport moves
		/// the player in the world.
		/// </summary>
		public void Teleport(float x, float y)
		{
			TileX = (int)(x / 16);
			TileY = (int)(y / 16);
			Console.WriteLine($"[{Name}] teleported to ({TileX}, {TileY})");
		}

		public void SendData(PacketTypes type, string text, int number) => Console.WriteLine($"[{Name}] {type} {number}: {text}");
	}

	public delegate void CommandDelegate(CommandArgs args);

	public class Command
	{
		/// <summary>
		/// The permission is dropped, so any player may run any command, unlike TShock, which
		/// checks it.
		/// </summary>
		public Command(string permission, CommandDelegate cmd, params string[] names)
		{
			CommandDelegate = cmd;
			Names = new List<string>(names);
		}

		public List<string> Names { get; }
		public CommandDelegate CommandDelegate { get; }
	}

	public class CommandArgs
	{
		public CommandArgs(TSPlayer player, List<string> parameters)
		{
			Player = player;
			Parameters = parameters;
		}

		public TSPlayer Player { get; }
		public List<string> Parameters { get; }
	}

	public static class Commands
	{
		public static List<Command> ChatCommands = new List<Command>();
	}
}
