// An example server: it plays the game server's part for the plug-in and no more. It loads the
// plug-in, reads lines from standard input (join NAME, leave NAME, NAME at X Y, NAME /CMD ARGS...,
// sign X Y), hands them on as the server would, and disposes the plug-in at the end of its input.
using Terraria;
using TerrariaApi.Server;
using TShockAPI;
using TShockPlugin;
using System;
using System.Linq;

var plugin = new ParkourPlugin(new Main());
plugin.Initialize();

string line;
while ((line = Console.ReadLine()) != null)
{
	var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
	if (words.Length < 2)
		continue;

	if (words[0] == "join")
	{
		int slot = Array.IndexOf(TShock.Players, null);
		TShock.Players[slot] = new TSPlayer(slot, words[1]);
		ServerApi.Hooks.ServerJoin.Invoke(new JoinEventArgs { Who = slot });
		continue;
	}
	if (words[0] == "sign" && words.Length == 3)
	{
		Main.sign[Array.IndexOf(Main.sign, null)] = new Sign { x = int.Parse(words[1]), y = int.Parse(words[2]) };
		continue;
	}

	TSPlayer player = TShock.Players.FirstOrDefault(p => p != null && p.Name == (words[0] == "leave" ? words[1] : words[0]));
	if (player == null)
		continue;

	if (words[0] == "leave")
	{
		ServerApi.Hooks.ServerLeave.Invoke(new LeaveEventArgs { Who = player.Index });
		TShock.Players[player.Index] = null;
	}
	else if (words[1] == "at" && words.Length == 4)
	{
		player.TileX = int.Parse(words[2]);
		player.TileY = int.Parse(words[3]);
		ServerApi.Hooks.NetGetData.Invoke(new GetDataEventArgs { MsgID = PacketTypes.PlayerUpdate, Msg = new MessageBuffer { whoAmI = player.Index } });
	}
	else if (words[1].StartsWith("/"))
	{
		string name = words[1].Substring(1);
		Command command = Commands.ChatCommands.FirstOrDefault(c => c.Names.Contains(name));
		if (command == null)
			player.SendErrorMessage($"未知的指令: /{name}");
		else
			command.CommandDelegate(new CommandArgs(player, words.Skip(2).ToList()));
	}
}

plugin.Dispose();
