/*
 * Runs a parkour minigame on a TShock server. Admins use chat commands to store start, end and
 * sign tiles for named maps. Players start a run, which teleports them and records the time. Each
 * PlayerUpdate packet is checked against the map's end tile to finish the run. Maps and best times
 * are kept in static dictionaries and written whole to two JSON files after every change and on
 * shutdown. A bound sign shows each map's top five times.
 */
using Terraria;
using TerrariaApi.Server;
using TShockAPI;
using System;
using System.IO;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Linq;

namespace TShockPlugin
{
	[ApiVersion(2, 1)]
	public class ParkourPlugin : TerrariaPlugin
	{
		public override string Name => "ParkourPlugin";
		public override string Author => "PluginAuthor";
		public override string Description => "跑酷游戏系统";
		public override Version Version => new Version(1, 5, 0);

		//地图数据（持久化）
		private static Dictionary<string, ParkourMap> parkourMaps = new Dictionary<string, ParkourMap>();
		//玩家状态（非持久化）
		private static Dictionary<int, (DateTime startTime, string mapName)> playerStartTimes = new Dictionary<int, (DateTime, string)>();
		//排行榜数据
		private static Dictionary<string, List<ParkourRecord>> parkourRecords = new Dictionary<string, List<ParkourRecord>>();

		//数据存储路径
		private static readonly string dataDirectory = Path.Combine(TShock.SavePath, "ParkourPlugin");
		private static readonly string mapsFilePath = Path.Combine(dataDirectory, "parkour_maps.json");
		private static readonly string recordsFilePath = Path.Combine(dataDirectory, "parkour_records.json");

		public ParkourPlugin(Main game) : base(game)
		{
		}

		public override void Initialize()
		{
			//初始化数据目录
			if (!Directory.Exists(dataDirectory))
				Directory.CreateDirectory(dataDirectory);

			//加载数据
			LoadData();

			//注册指令
			Commands.ChatCommands.Add(new Command("parkour.setstart", SetStartPoint, "setstart"));
			Commands.ChatCommands.Add(new Command("parkour.setend", SetEndPoint, "setend"));
			Commands.ChatCommands.Add(new Command("parkour.setsign", BindSign, "setsign"));
			Commands.ChatCommands.Add(new Command("parkour.start", StartParkour, "startparkour", "play", ">"));
			Commands.ChatCommands.Add(new Command("parkour.rank", ShowRank, "rank", "排行榜"));
			Commands.ChatCommands.Add(new Command("parkour.maplist", ListMaps, "map", "maplist", "地图列表"));
			//注册事件
			ServerApi.Hooks.ServerJoin.Register(this, OnPlayerJoin);
			ServerApi.Hooks.ServerLeave.Register(this, OnPlayerLeave);
			ServerApi.Hooks.NetGetData.Register(this, OnGetData);
		}

		protected override void Dispose(bool disposing)
		{
			// Commands are matched by delegate, so this removes exactly the six handlers
			// registered in Initialize.
			if (disposing)
			{
				//保存数据
				SaveData();

				//注销指令
				Commands.ChatCommands.RemoveAll(c => 
					c.CommandDelegate == SetStartPoint ||
					c.CommandDelegate == SetEndPoint ||
					c.CommandDelegate == StartParkour ||
					c.CommandDelegate == ShowRank ||
					c.CommandDelegate == ListMaps ||
					c.CommandDelegate == BindSign);

				//注销事件
				ServerApi.Hooks.ServerJoin.Deregister(this, OnPlayerJoin);
				ServerApi.Hooks.ServerLeave.Deregister(this, OnPlayerLeave);
				ServerApi.Hooks.NetGetData.Deregister(this, OnGetData);
			}
			base.Dispose(disposing);
		}

		#region 数据管理
		private void LoadData()
		{
			// If a file is missing, the matching dictionary keeps its empty initial value. A JSON
			// file containing only null also gives an empty dictionary.
			try
			{
				if (File.Exists(mapsFilePath))
				{
					string mapsJson = File.ReadAllText(mapsFilePath);
					// If the maps file parses but the records file throws, the maps stay loaded
					// and the records stay empty.
					parkourMaps = JsonConvert.DeserializeObject<Dictionary<string, ParkourMap>>(mapsJson) 
							 ?? new Dictionary<string, ParkourMap>();
				}

				if (File.Exists(recordsFilePath))
				{
					string recordsJson = File.ReadAllText(recordsFilePath);
					parkourRecords = JsonConvert.DeserializeObject<Dictionary<string, List<ParkourRecord>>>(recordsJson) 
								 ?? new Dictionary<string, List<ParkourRecord>>();
				}
			}
			catch (Exception ex)
			{
				TShock.Log.ConsoleError($"加载数据失败: {ex}", 255, 0, 0);
			}
		}

		/// <summary>
		/// Both files are rewritten in full on every call. Nothing is appended.
		/// </summary>
		private void SaveData()
		{
			try
			{
				File.WriteAllText(mapsFilePath, 
					JsonConvert.SerializeObject(parkourMaps, Formatting.Indented));

				File.WriteAllText(recordsFilePath, 
					JsonConvert.SerializeObject(parkourRecords, Formatting.Indented));
			}
			catch (Exception ex)
			{
				TShock.Log.ConsoleError($"保存数据失败: {ex}", 255, 0, 0);
			}
		}
		#endregion

		#region 指令实现
		private void SetStartPoint(CommandArgs args)
		{
			TSPlayer player = args.Player;
			if (args.Parameters.Count < 1)
			{
				player.SendErrorMessage("用法: /setstart <地图名称>");
				return;
			}

			string mapName = args.Parameters[0];
			// The map is rebuilt rather than edited in place so that this works for a new name.
			// The end and sign are copied from any existing entry, and 0 marks them unset.
			parkourMaps[mapName] = new ParkourMap
			{
				StartX = player.TileX,
				StartY = player.TileY,
				EndX = parkourMaps.ContainsKey(mapName) ? parkourMaps[mapName].EndX : 0,
				EndY = parkourMaps.ContainsKey(mapName) ? parkourMaps[mapName].EndY : 0,
				SignX = parkourMaps.ContainsKey(mapName) ? parkourMaps[mapName].SignX : 0,
				SignY = parkourMaps.ContainsKey(mapName) ? parkourMaps[mapName].SignY : 0
			};
			player.SendSuccessMessage($"地图 [{mapName}] 起点已设置为 ({player.TileX}, {player.TileY})!");
			SaveData();
		}

		private void SetEndPoint(CommandArgs args)
		{
			TSPlayer player = args.Player;
			if (args.Parameters.Count < 1)
			{
				player.SendErrorMessage("用法: /setend <地图名称>");
				return;
			}

			string mapName = args.Parameters[0];
			// Mirrors SetStartPoint: the start and sign are kept, and only the end moves to the
			// player's current tile.
			parkourMaps[mapName] = new ParkourMap
			{
				StartX = parkourMaps.ContainsKey(mapName) ? parkourMaps[mapName].StartX : 0,
				StartY = parkourMaps.ContainsKey(mapName) ? parkourMaps[mapName].StartY : 0,
				EndX = player.TileX,
				EndY = player.TileY,
				SignX = parkourMaps.ContainsKey(mapName) ? parkourMaps[mapName].SignX : 0,
				SignY = parkourMaps.ContainsKey(mapName) ? parkourMaps[mapName].SignY : 0
			};
			player.SendSuccessMessage($"地图 [{mapName}] 终点已设置为 ({player.TileX}, {player.TileY})!");
			SaveData();
		}

		private void BindSign(CommandArgs args)
		{
			TSPlayer player = args.Player;
			if (args.Parameters.Count < 1)
			{
				player.SendErrorMessage("用法: /setsign <地图名称>");
				return;
			}

			string mapName = args.Parameters[0];
			if (!parkourMaps.ContainsKey(mapName))
			{
				player.SendErrorMessage($"地图 [{mapName}] 不存在！");
				return;
			}

			// The player must stand on the exact tile stored for the sign in Main.sign. Standing
			// on any other tile of the sign gives null.
			var sign = GetSignByPosition(player.TileX, player.TileY);
			if (sign == null)
			{
				player.SendErrorMessage("当前位置没有告示牌！");
				return;
			}

			parkourMaps[mapName].SignX = player.TileX;
			parkourMaps[mapName].SignY = player.TileY;
			player.SendSuccessMessage($"已为地图 [{mapName}] 绑定告示牌！");
			// Writes the current ranking (or the no-records text) onto the sign at once, so the
			// sign doesn't wait for the next finish.
			UpdateSign(mapName);
			SaveData();
		}

		private void StartParkour(CommandArgs args)
		{
			TSPlayer player = args.Player;
			if (args.Parameters.Count < 1)
			{
				player.SendErrorMessage("用法: /startparkour <地图名称>");
				return;
			}

			string mapName = args.Parameters[0];
			// A map needs both a start and an end whose coordinates are all non-zero. A map with
			// only a start is refused here.
			if (!parkourMaps.TryGetValue(mapName, out var map) || !map.IsValid())
			{
				player.SendErrorMessage($"地图 [{mapName}] 未配置完整！");
				return;
			}

			// Stored points are tile coordinates, and Teleport takes pixels, hence the factor of
			// 16 per tile.
			player.Teleport(map.StartX * 16, map.StartY * 16);
			// Overwrites any run already in progress, so starting again restarts the timer and may
			// switch maps.
			playerStartTimes[player.Index] = (DateTime.Now, mapName);
			player.SendSuccessMessage($"跑酷 [{mapName}] 已开始！");
		}

		private void ShowRank(CommandArgs args)
		{
			TSPlayer player = args.Player;
			if (args.Parameters.Count < 1)
			{
				player.SendErrorMessage("用法: /rank <地图名称>");
				return;
			}

			string mapName = args.Parameters[0];
			if (!parkourRecords.TryGetValue(mapName, out var records) || records.Count == 0)
			{
				player.SendErrorMessage($"地图 [{mapName}] 暂无记录！");
				return;
			}

			// Takes each player's best time and then the ten fastest. For example, records A 12.3,
			// B 9.8 and A 10.1 group into A 10.1 and B 9.8, which are listed as 1. B and 2. A.
			var topRecords = records
				.GroupBy(r => r.PlayerName)
				.Select(g => g.OrderBy(r => r.Time).First())
				.OrderBy(r => r.Time)
				.Take(10)
				.ToList();

			player.SendInfoMessage($"=== 地图[{mapName}] 排行榜 ===");
			for (int i = 0; i < topRecords.Count; i++)
				player.SendInfoMessage($"{i + 1}. {topRecords[i].PlayerName} - {topRecords[i].Time.TotalSeconds:F2} 秒");
		}

		private void ListMaps(CommandArgs args)
		{
			TSPlayer player = args.Player;
			if (!parkourMaps.Any())
			{
				player.SendErrorMessage("当前没有配置任何地图！", 255, 0, 0);
				return;
			}

			player.SendInfoMessage("=== 跑酷地图列表 ===");
			foreach (var map in parkourMaps)
				player.SendInfoMessage($"- {map.Key} {(map.Value.IsValid() ? "[已公开]" : "[未完成]")}");
		}
		#endregion

		#region 事件处理
		private void OnPlayerJoin(JoinEventArgs args)
		{
			TSPlayer player = TShock.Players[args.Who];
			// Clears any stale run left on this slot index by a previous occupant.
			playerStartTimes.Remove(player.Index);
		}

		private void OnPlayerLeave(LeaveEventArgs args)
		{
			var player = TShock.Players[args.Who];
			playerStartTimes.Remove(player.Index);
		}

		private void OnGetData(GetDataEventArgs args)
		{
			// Only position updates can end a run, so every other packet type exits early.
			if (args.MsgID != PacketTypes.PlayerUpdate) return;

			var player = TShock.Players[args.Msg.whoAmI];
			if (player == null || !playerStartTimes.TryGetValue(player.Index, out var start))
				return;

			// If the map was renamed away or removed after the run started, the run stays open but
			// can never finish.
			if (!parkourMaps.TryGetValue(start.mapName, out var map))
				return;

			// The match must be exact on one tile. Passing through the end tile between two
			// updates doesn't count.
			if (player.TileX == map.EndX && player.TileY == map.EndY)
			{
				// The elapsed time covers the span from the teleport in StartParkour to this
				// update, measured by wall clock.
				TimeSpan time = DateTime.Now - start.startTime;
				// Removed before the messages are sent so that later updates on the same tile
				// can't finish the run twice.
				playerStartTimes.Remove(player.Index);
				player.SendSuccessMessage($"你成功跑完了这个地图！完成时间: {time.TotalSeconds:F2} 秒！键入/spawn返回！", 0, 255, 0);
				UpdateRecords(start.mapName, player.Name, time);
				UpdateSign(start.mapName);
				SaveData();
			}
		}
		#endregion

		#region 辅助方法
		/// <summary>
		/// Adds a record on a player's first finish. After that it only lowers the stored time when
		/// the new run is faster, so a slower run changes nothing.
		/// </summary>
		private void UpdateRecords(string mapName, string playerName, TimeSpan time)
		{
			if (!parkourRecords.ContainsKey(mapName))
				parkourRecords[mapName] = new List<ParkourRecord>();

			var existingRecord = parkourRecords[mapName].FirstOrDefault(r => r.PlayerName == playerName);
			if (existingRecord != null)
			{
				if (time < existingRecord.Time)
					existingRecord.Time = time;
			}
			else
			{
				parkourRecords[mapName].Add(new ParkourRecord { PlayerName = playerName, Time = time });
			}
		}

		/// <summary>
		/// Linear scan over every sign slot. Empty slots are skipped, and the first exact
		/// coordinate match is returned.
		/// </summary>
		private Sign GetSignByPosition(int x, int y)
		{
			for (int i = 0; i < Main.sign.Length; i++)
			{
				if (Main.sign[i] != null && Main.sign[i].x == x && Main.sign[i].y == y)
				{
					return Main.sign[i];
				}
			}
			return null;
		}

		private void UpdateSign(string mapName)
		{
			// A zero in either coordinate means no sign is bound, which matches the defaults
			// written by the set commands.
			if (!parkourMaps.TryGetValue(mapName, out var map) || map.SignX == 0 || map.SignY == 0)
				return;

			Sign sign = GetSignByPosition(map.SignX, map.SignY);

			if (sign == null)
			{
				TShock.Log.ConsoleError($"未找到地图 [{mapName}] 的告示牌！", 255, 0, 0);
				return;
			}

			if (!parkourRecords.TryGetValue(mapName, out var records) || records.Count == 0)
			{
				sign.text = $"=== {mapName} 排行榜 ===\n暂无记录";
				// The sign's slot index is sent along with the text so that clients update the
				// right sign.
				TSPlayer.All.SendData(PacketTypes.SignNew, sign.text, Array.IndexOf(Main.sign, sign));
				return;
			}

			// 生成排行榜文本
			var topRecords = records
				.GroupBy(r => r.PlayerName)
				.Select(g => g.OrderBy(r => r.Time).First())
				.OrderBy(r => r.Time)
				.Take(5)
				.ToList();

			string signText = $"=== {mapName} 排行榜 ===\n";
			for (int i = 0; i < topRecords.Count; i++)
				signText += $"{i + 1}. {topRecords[i].PlayerName} --- {topRecords[i].Time.TotalSeconds:F2} 秒\n";
			
			sign.text = signText;

			// 同步到所有玩家
			TSPlayer.All.SendData(PacketTypes.SignNew, signText, Array.IndexOf(Main.sign, sign));
		}
		#endregion
	}

	#region 数据模型
	/// <summary>
	/// Tile coordinates of a map's start, end and bound sign. A value of 0 means "not set"
	/// throughout.
	/// </summary>
	public class ParkourMap
	{
		public int StartX { get; set; }
		public int StartY { get; set; }
		public int EndX { get; set; }
		public int EndY { get; set; }
		public int SignX { get; set; }
		public int SignY { get; set; }

		/// <summary>
		/// Only the start and end matter here. A map counts as playable without a sign.
		/// </summary>
		public bool IsValid() => StartX != 0 && StartY != 0 && EndX != 0 && EndY != 0;
	}

	public class ParkourRecord
	{
		/// <summary>
		/// Newtonsoft serialises this TimeSpan as text such as 00:00:12.3450000 and reads it back
		/// the same way.
		/// </summary>
		public TimeSpan Time { get; set; }
		public string PlayerName { get; set; }
	}
	#endregion
}
