/*
 * Exercises the parkour plug-in through the stub server API. Each test starts a plug-in, drives it
 * by calling chat command delegates and raising the join, leave and data hooks, then checks what
 * the stubs print to the redirected console and what the plug-in writes to its two JSON files. Run
 * and MoveTo clear the captured output first, so each returns only what one command or one update
 * printed. Commands are looked up by any of their names, so aliases such as play, > and 排行榜 are
 * covered too.
 */
using Terraria;
using TerrariaApi.Server;
using TShockAPI;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TShockPlugin.Tests
{
	// The plug-in's state is static and its paths are fixed when its type is first touched, so every
	// test shares one temporary folder and keeps to course names and sign tiles of its own.
	public class ParkourPluginTests : IDisposable
	{
		static readonly string dataDirectory, mapsFile, recordsFile;

		static ParkourPluginTests()
		{
			// The GUID gives each test run a fresh folder, so files left by an earlier run are
			// never loaded.
			TShock.SavePath = Path.Combine(Path.GetTempPath(), "parkour-tests-" + Guid.NewGuid());
			dataDirectory = Path.Combine(TShock.SavePath, "ParkourPlugin");
			mapsFile = Path.Combine(dataDirectory, "parkour_maps.json");
			recordsFile = Path.Combine(dataDirectory, "parkour_records.json");
		}

		readonly StringWriter output = new StringWriter();
		readonly StringWriter errors = new StringWriter();
		readonly TSPlayer alice = new TSPlayer(1, "alice");
		ParkourPlugin plugin;

		/// <summary>
		/// xUnit builds a new instance for every test, so each test gets fresh writers and the
		/// stubs' prints land in this test's output and errors.
		/// </summary>
		public ParkourPluginTests()
		{
			Console.SetOut(output);
			Console.SetError(errors);
			TShock.Players[1] = alice;
		}

		/// <summary>
		/// Disposing the plug-in removes its commands and hooks, as
		/// Dispose_SavesThenRemovesCommandsAndHooks checks, so no handler outlives its test.
		/// </summary>
		public void Dispose() => plugin?.Dispose();

		void Start()
		{
			plugin = new ParkourPlugin(new Main());
			plugin.Initialize();
		}

		string Run(TSPlayer player, string command, params string[] parameters)
		{
			output.GetStringBuilder().Clear();
			// First throws if no command carries that name, so a test fails loudly on a command
			// the plug-in did not register.
			Commands.ChatCommands.First(c => c.Names.Contains(command)).CommandDelegate(new CommandArgs(player, parameters.ToList()));
			return output.ToString();
		}

		string Run(string command, params string[] parameters) => Run(alice, command, parameters);

		string MoveTo(TSPlayer player, int x, int y, PacketTypes packet = PacketTypes.PlayerUpdate)
		{
			output.GetStringBuilder().Clear();
			player.TileX = x;
			player.TileY = y;
			// Raising NetGetData with the chosen packet type lets a test send an update that the
			// plug-in should ignore, such as SignNew.
			ServerApi.Hooks.NetGetData.Invoke(new GetDataEventArgs { MsgID = packet, Msg = new MessageBuffer { whoAmI = player.Index } });
			return output.ToString();
		}

		// A course starts at tile (10, 20) and finishes at tile (30, 40).
		void MakeCourse(string name)
		{
			MoveTo(alice, 10, 20);
			Run("setstart", name);
			MoveTo(alice, 30, 40);
			Run("setend", name);
		}

		string RunCourse(TSPlayer player, string name, int milliseconds = 0)
		{
			Run(player, "play", name);
			// The sleep sets the recorded time: with 0 ms the finish reads 0.0x seconds, with 100
			// ms it reads about 0.1.
			Thread.Sleep(milliseconds);
			return MoveTo(player, 30, 40);
		}

		static Sign PlaceSign(int x, int y)
		{
			var sign = new Sign { x = x, y = y };
			// Main.sign is static and never cleared between tests, so each test places its signs
			// on tiles of its own; if all 1000 slots were full, IndexOf would return -1 and the
			// write would throw.
			Main.sign[Array.IndexOf(Main.sign, null)] = sign;
			return sign;
		}

		/// <summary>
		/// A name missing from the file gives null, which the join and leave test relies on.
		/// </summary>
		static JToken Saved(string file, string name) => JObject.Parse(File.ReadAllText(file))[name];

		[Fact]
		public void Load_CreatesFolderAndReadsBothFiles()
		{
			// Deleting the folder first makes Start create it rather than find it left by another
			// test.
			if (Directory.Exists(dataDirectory))
				Directory.Delete(dataDirectory, true);
			Start();
			Assert.True(Directory.Exists(dataDirectory));
			Assert.Equal(new[] { "setstart", "setend", "setsign", "startparkour", "rank", "map" }, Commands.ChatCommands.Select(c => c.Names[0]));
			plugin.Dispose();

			// After the first Dispose the plug-in is started again to read these hand-written
			// files; "00:00:01.5" is 1.5 seconds, shown as 1.50.
			File.WriteAllText(mapsFile, "{\"loaded\":{\"StartX\":1,\"StartY\":2,\"EndX\":3,\"EndY\":4}}");
			File.WriteAllText(recordsFile, "{\"loaded\":[{\"Time\":\"00:00:01.5\",\"PlayerName\":\"zed\"}]}");
			Start();
			Assert.Contains("- loaded [已公开]", Run("map"));
			Assert.Contains("1. zed - 1.50 秒", Run("rank", "loaded"));
		}

		[Fact]
		public void Load_NullFileIsEmptyAndMalformedFileIsLogged()
		{
			File.WriteAllText(mapsFile, "null");
			Start();
			Assert.Contains("当前没有配置任何地图！", Run("map"));
			plugin.Dispose();

			File.WriteAllText(mapsFile, "{ not json");
			Start();
			Assert.Contains("加载数据失败", errors.ToString());
		}

		[Theory]
		[InlineData("setstart", "起点", "11,21,30,40,101,1")]
		[InlineData("setend", "终点", "10,20,11,21,101,1")]
		public void SetStartAndSetEnd_StoreTheTileKeepingTheOtherEndAndSign(string command, string end, string saved)
		{
			Start();
			MakeCourse(command);
			PlaceSign(101, 1);
			MoveTo(alice, 101, 1);
			Run("setsign", command);
			MoveTo(alice, 11, 21);
			Assert.Contains($"{end}已设置为 (11, 21)", Run(command, command));
			// The saved values run StartX, StartY, EndX, EndY, SignX, SignY. For setstart, the
			// start becomes 11,21 while the end stays 30,40 and the sign 101,1, which gives
			// "11,21,30,40,101,1".
			Assert.Equal(saved, string.Join(",", Saved(mapsFile, command).Children<JProperty>().Select(p => p.Value)));
		}

		[Fact]
		public void SetSign_WritesTheBoardAndSendsItToAll()
		{
			Start();
			MakeCourse("b");
			PlaceSign(102, 1);
			var sign = PlaceSign(103, 1);
			int slot = Array.IndexOf(Main.sign, sign);
			MoveTo(alice, 103, 1);
			// The sign at 102 takes the earlier free slot, so the board must go to the slot of the
			// sign under alice, not to the first sign found.
			Assert.Contains($"[All] SignNew {slot}: === b 排行榜 ===\n暂无记录", Run("setsign", "b"));
			Assert.Equal(103, (int)Saved(mapsFile, "b")["SignX"]);

			Assert.Contains($"[All] SignNew {slot}: === b 排行榜 ===\n1. alice --- ", RunCourse(alice, "b"));
			Assert.StartsWith("=== b 排行榜 ===\n1. alice --- ", sign.text);
		}

		[Fact]
		public void SetSign_RefusesAnUnknownCourseAndATileWithoutSign()
		{
			Start();
			PlaceSign(104, 1);
			MoveTo(alice, 104, 1);
			Assert.Contains("地图 [nowhere] 不存在！", Run("setsign", "nowhere"));
			MakeCourse("nosign");
			MoveTo(alice, 105, 1);
			Assert.Contains("当前位置没有告示牌！", Run("setsign", "nosign"));
			// SignX stays 0 when the tile has no sign, so the refused command stored nothing.
			Assert.Equal(0, (int)Saved(mapsFile, "nosign")["SignX"]);
		}

		[Fact]
		public void StartParkour_TeleportsToTheStartAndStartsTheClock()
		{
			Start();
			MakeCourse("p");
			// The stub divides by 16, so tile (10, 20) means the plug-in passed pixel coordinates
			// from 160 to 175 and from 320 to 335.
			Assert.Contains("[alice] teleported to (10, 20)", Run(">", "p"));
			Assert.Equal((10, 20), (alice.TileX, alice.TileY));
			Assert.Contains("完成时间", MoveTo(alice, 30, 40));
		}

		[Fact]
		public void StartParkour_RefusesAnUnknownOrIncompleteCourse()
		{
			Start();
			MoveTo(alice, 10, 20);
			Run("setstart", "startonly");
			Run("setend", "endonly");
			foreach (var name in new[] { "unknown", "startonly", "endonly" })
			{
				Assert.Contains($"地图 [{name}] 未配置完整！", Run("startparkour", name));
				// Empty output on reaching the start tile shows that no clock was started for a
				// refused course.
				Assert.Equal("", MoveTo(alice, 10, 20));
			}
		}

		[Fact]
		public void Finish_TellsTheTimeAndSavesTheRecord()
		{
			Start();
			MakeCourse("f");
			Assert.Contains("完成时间: 0.0", RunCourse(alice, "f"));
			Assert.Equal("alice", (string)Saved(recordsFile, "f")[0]["PlayerName"]);
		}

		[Fact]
		public void Finish_NeedsAnUpdateOnTheFinishTileAndCountsOnce()
		{
			Start();
			MakeCourse("once");
			Run("play", "once");
			// A wrong tile and then a SignNew packet on the finish tile give no output; only the
			// PlayerUpdate finishes, and a second one adds no record.
			Assert.Equal("", MoveTo(alice, 30, 41));
			Assert.Equal("", MoveTo(alice, 30, 40, PacketTypes.SignNew));
			Assert.Contains("完成时间", MoveTo(alice, 30, 40));
			Assert.Equal("", MoveTo(alice, 30, 40));
			Assert.Single(Saved(recordsFile, "once"));
		}

		[Fact]
		public void Rank_ListsTheRecordsOrSaysThereAreNone()
		{
			Start();
			MakeCourse("r");
			Assert.Contains("地图 [r] 暂无记录！", Run("排行榜", "r"));
			RunCourse(alice, "r");
			Assert.Contains("1. alice - 0.0", Run("rank", "r"));
		}

		[Fact]
		public void Records_KeepOneBestTimePerPlayerAndRankFastestFirst()
		{
			Start();
			MakeCourse("best");
			var bob = TShock.Players[2] = new TSPlayer(2, "bob");
			// Alice runs at about 100, 0 and 100 ms and bob at about 50 ms, so alice's best of
			// about 0 ms ranks first, and only that one of her runs stays saved.
			RunCourse(alice, "best", 100);
			RunCourse(bob, "best", 50);
			RunCourse(alice, "best");
			RunCourse(alice, "best", 100);
			string rank = Run("rank", "best");
			Assert.Matches("1. alice - 0.0\\d 秒\n.*2. bob", rank);
			Assert.Single(Saved(recordsFile, "best"), r => (string)r["PlayerName"] == "alice");
		}

		[Fact]
		public void Rank_ListsAtMostTenAndTheSignAtMostFive()
		{
			Start();
			MakeCourse("many");
			var sign = PlaceSign(106, 1);
			MoveTo(alice, 106, 1);
			Run("setsign", "many");
			for (int i = 0; i < 11; i++)
				RunCourse(TShock.Players[10 + i] = new TSPlayer(10 + i, "p" + i), "many");
			// Eleven players finish, yet the rank output has 11 lines and the sign 6, matching at
			// most ten and five entries under one heading each.
			Assert.Equal(11, Run("rank", "many").Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
			Assert.Equal(6, sign.text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
		}

		[Fact]
		public void MapList_MarksCompleteAndIncompleteCourses()
		{
			Start();
			MakeCourse("done");
			Run("setstart", "half");
			string list = Run("maplist");
			Assert.Contains("- done [已公开]", list);
			Assert.Contains("- half [未完成]", list);
		}

		[Fact]
		public void JoinAndLeave_ClearTheClockInThatSlot()
		{
			Start();
			MakeCourse("slot");
			Run("play", "slot");
			// Both a leave and a join on alice's slot drop her running clock, so reaching the
			// finish prints nothing and no record is saved.
			ServerApi.Hooks.ServerLeave.Invoke(new LeaveEventArgs { Who = 1 });
			Assert.Equal("", MoveTo(alice, 30, 40));
			Run("play", "slot");
			ServerApi.Hooks.ServerJoin.Invoke(new JoinEventArgs { Who = 1 });
			Assert.Equal("", MoveTo(alice, 30, 40));
			Assert.Null(Saved(recordsFile, "slot"));
		}

		[Fact]
		public void Dispose_SavesThenRemovesCommandsAndHooks()
		{
			Start();
			MakeCourse("d");
			Run("play", "d");
			// Emptying the file first proves that Dispose itself writes the course back.
			File.WriteAllText(mapsFile, "{}");
			plugin.Dispose();
			Assert.NotNull(Saved(mapsFile, "d"));
			Assert.Empty(Commands.ChatCommands);
			Assert.Equal("", MoveTo(alice, 30, 40));

			// These events reach no handler after Dispose, so the clock started before Dispose is
			// still held in the plug-in's static state and the new instance finishes it.
			ServerApi.Hooks.ServerJoin.Invoke(new JoinEventArgs { Who = 1 });
			ServerApi.Hooks.ServerLeave.Invoke(new LeaveEventArgs { Who = 1 });
			Start();
			Assert.Contains("完成时间", MoveTo(alice, 30, 40));
		}

		[Fact]
		public void Commands_WithoutACourseNameAnswerWithTheirUsage()
		{
			Start();
			foreach (var command in new[] { "setstart", "setend", "setsign", "startparkour", "rank" })
				Assert.Contains($"用法: /{command} <地图名称>", Run(command));
		}
	}
}
