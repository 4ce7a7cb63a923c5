/*
 * Runs GuestXrHeadless end to end against the in-process Photon server and Headset clients. The
 * tests assert on the payloads that headsets receive, on the room's shared properties and on the
 * console log. One StringWriter, never cleared, gathers the console output of every test, so log
 * checks look for text that names the test's own room or a user id. Events, callbacks and log
 * lines arrive on other threads' service passes, so checks on them poll through Until. Properties
 * change at once and are read directly. Every room name is distinct because the server's rooms
 * stay in static state for the whole run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Realtime;
using Teldalix.GuestXr.Library;
using Teldalix.Network.Core;
using Teldalix.Photon.Helpers;
using Xunit;

/// <summary>
/// Each test runs a GuestXrHeadless as a caller does, in a room of its own on the stand-in Photon
/// server, beside stand-in headsets, and checks what reaches the other end.
/// </summary>
public class GuestXrHeadlessTests
{
    private static readonly StringWriter Log = new StringWriter();

    static GuestXrHeadlessTests()
    {
        // Runs once, before the first test touches the class, so that later Console writes from
        // any thread land in Log.
        Console.SetOut(Log);
    }

    /// <summary>
    /// Takes the same lock as those writes, so ToString never runs in the middle of one.
    /// </summary>
    private static string Logged()
    {
        // Console.Out writes while holding its own lock.
        lock (Console.Out) return Log.ToString();
    }

    /// <summary>
    /// maxPlayers goes to JoinRoom unchanged. The full-room test shows that 2 admits two players
    /// and refuses a third.
    /// </summary>
    private static GuestXrHeadless Guest(string room, byte maxPlayers = 0)
    {
        var guest = new GuestXrHeadless();
        guest.StartClient("test-app", "1");
        guest.JoinRoom(room, maxPlayers);
        return guest;
    }

    /// <summary>
    /// done is checked before the clock, so a condition that already holds returns at once.
    /// Otherwise it retries every 10 ms and fails with "timed out" after 5 seconds.
    /// </summary>
    private static void Until(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(5), "timed out");
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Waits for at least one payload under the code, then reads again and returns the newest.
    /// Tests that need an exact count check Received themselves.
    /// </summary>
    private static Hashtable Last(Headset headset, byte code)
    {
        Until(() => headset.Received(code).Length > 0);
        return (Hashtable)headset.Received(code).Last();
    }

    private static Hashtable Agent(string botName, string avatarId, int viewId)
    {
        return new Hashtable { ["botName"] = botName, ["avatarId"] = avatarId, ["viewId"] = viewId };
    }

    /// <summary>
    /// The transform is sent uncached, and only PositionX changes between calls, which shows which
    /// transform was kept.
    /// </summary>
    private static void RaiseTransform(Headset headset, string avatarId, float positionX)
    {
        var transform = new Hashtable { ["AvatarId"] = avatarId, ["PositionX"] = positionX, ["PositionY"] = 1.5f, ["RotationW"] = 1f };
        headset.Client.OpRaiseEvent(21, transform, RaiseEventOptions.Default, SendOptions.SendReliable);
    }

    [Fact]
    public void StartClient_ConnectsAsGuestPlayer()
    {
        Guest("connect");
        var headset = new Headset("connect");

        // Every client shares the same Player objects, so these properties are readable without
        // waiting. Actor 1 is the guest, which joined the fresh room first.
        Player player = headset.Client.CurrentRoom.Players[1];
        Assert.Equal("The_Guest", player.NickName);
        Assert.Equal(true, player.CustomProperties["is_guest"]);
        Assert.Equal(ApplicationClientType.Guest, player.CustomProperties[PhotonPlayerHelper.PlayerTypeKey]);
        // The stub queues StateChanged until the guest's client is serviced, so this line appears
        // only later.
        Until(() => Logged().Contains("ConnectingToMasterServer -> ConnectedToMasterServer"));
    }

    [Fact]
    public void PrintState_PrintsTrueOnceConnected()
    {
        var guest = Guest("state");

        Until(() =>
        {
            guest.PrintState();
            return Logged().Contains("\nTrue\n");
        });
    }

    [Fact]
    public void StopClient_EndsTheLoopSoTheGuestCanBeCollected()
    {
        // The guest is created inside StoppedGuest so that no local of this method keeps it alive.
        // It can be collected only if nothing still running refers to it after StopClient.
        WeakReference guest = StoppedGuest();

        Until(() =>
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            return !guest.IsAlive;
        });
    }

    /// <summary>
    /// NoInlining keeps StoppedGuest from being folded into the test, where the guest could stay
    /// reachable from the test's own frame.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static WeakReference StoppedGuest()
    {
        var guest = Guest("stop");
        Until(() => Logged().Contains("joined room stop as"));
        guest.StopClient();
        return new WeakReference(guest);
    }

    [Fact]
    public void JoinRoom_JoinsRefusesAFullRoomAndLeaves()
    {
        var guest = Guest("full", 2);
        var headset = new Headset("full");
        Until(() => Logged().Contains("joined room full as"));
        // The guest, as master, has handled the headset's arrival before it leaves.
        Until(() => headset.Client.LocalPlayer.IsMasterClient);

        // A third player in a room capped at 2 gets OnJoinRoomFailed and never joins, so it sees
        // no players.
        var late = Guest("full", 2);
        Until(() => Logged().Contains("OnJoinRoomFailed"));
        Assert.Empty(late.GetPlayersList());

        // Leaving takes effect on the server at once, so the counts are asserted without waiting.
        guest.LeaveRoom();
        Assert.Empty(guest.GetPlayersList());
        Assert.Single(headset.Client.CurrentRoom.Players);
    }

    [Fact]
    public void GetPlayersList_DescribesEachPlayer()
    {
        IGuestXrPublicApi guest = Guest("players");
        var headset = new Headset("players", "robot");

        List<PlayerDescription> players = guest.GetPlayersList();
        Assert.Equal(new[] { "The_Guest", "Headset" }, players.Select(p => p.NickName));
        Assert.True(players[0].IsGuest);
        IPlayerInfo info = guest.GetPlayerInfo(headset.Client.LocalPlayer.UserId);
        // The headset is actor 2 because the guest took 1. Its avatar is the "avatar" property
        // that Headset sets.
        Assert.Equal(2, info.ActorNumber);
        Assert.Equal("robot", info.Avatar);
        Assert.False(info.IsGuest);
        Assert.Null(guest.GetPlayerInfo("nobody"));
    }

    [Fact]
    public void GetTransformData_KeepsTheNewestTransformPerAvatar()
    {
        var guest = Guest("transform");
        var headset = new Headset("transform");

        RaiseTransform(headset, "robot", 1f);
        RaiseTransform(headset, "robot", 2f);
        // Waiting for PositionX 2 shows that the second transform replaced the first, and
        // PositionY comes from that same payload.
        Until(() => guest.GetTransformData("robot")?.PositionX == 2f);
        Assert.Equal(1.5f, guest.GetTransformData("robot").PositionY);
        Assert.Null(guest.GetTransformData("ghost"));
        Assert.Contains("ghost was not found", Logged());
    }

    [Fact]
    public void LiveData_ReachesTheHandler()
    {
        var guest = Guest("live");
        var headset = new Headset("live");
        LiveEventArgs received = null;
        guest.liveEventCallback += (sender, args) => received = (LiveEventArgs)args;

        headset.Client.OpRaiseEvent(22, new Dictionary<object, object> { ["heartRate"] = 72 }, RaiseEventOptions.Default, SendOptions.SendReliable);
        Until(() => received != null);
        Assert.Equal(72, received.data["heartRate"]);
    }

    [Fact]
    public void RoomGetters_ReadWhatTheHeadsetsShare()
    {
        var guest = Guest("shared");
        var headset = new Headset("shared");

        // These properties merge into the shared room at once, so the getters are asserted without
        // waiting. "Takes" maps each key to a take table with "Id" and "Subtakes", the shape that
        // NetworkTakeHelper reads. The take list gives the Ids, not the outer key "t".
        headset.Client.CurrentRoom.SetCustomProperties(new Hashtable
        {
            ["Lights"] = new[] { "sun" },
            ["audioRecordings"] = new[] { "voice" },
            ["muscleRecordings"] = new[] { "wave" },
            ["Takes"] = new Hashtable { ["t"] = new Hashtable { ["Id"] = "take1", ["Subtakes"] = new[] { "s1", "s2" } } },
            ["agents"] = new Hashtable { ["bot1"] = Agent("bot1", "robot", 7) }
        });
        Assert.Equal(new[] { "sun" }, guest.GetSceneLights());
        Assert.Equal(new[] { "voice" }, guest.GetAudiosFromRoom());
        Assert.Equal(new[] { "wave" }, guest.GetMusclesFromRoom());
        Assert.Equal(new[] { "take1" }, guest.GetTakesFromRoom());
        Assert.Equal(new[] { "s1", "s2" }, guest.GetSubtakesFromTake("take1"));
        Assert.Equal("robot", guest.GetAgentsInRoom()["bot1"]);
    }

    [Fact]
    public void AvatarCommands_ReachTheHeadsetAndSwapRewritesTheAgent()
    {
        var guest = Guest("avatars");
        var headset = new Headset("avatars", "robot");
        // The agent wears "alien" while the headset player wears "robot", so the swap below must
        // exchange them.
        headset.Client.CurrentRoom.SetCustomProperties(new Hashtable { ["agents"] = new Hashtable { ["bot1"] = Agent("bot1", "alien", 7) } });

        guest.PlayerAvatarSwap("p1", "p2");
        guest.SetNewAvatar("p1", "knight");
        guest.SwapPlayerWithAgent(headset.Client.LocalPlayer.UserId, "bot1");
        // PlayerAvatarSwap arrives under code 5, the same code the light commands use.
        Assert.Equal("p2", Last(headset, 5)["player2"]);
        Assert.Equal("knight", Last(headset, 4)["avatarId"]);
        Hashtable swap = Last(headset, 19);
        Assert.Equal("robot", swap["playerAvatar"]);
        Assert.Equal("alien", swap["agentAvatar"]);
        // After the swap, the agents table gives bot1 the player's old avatar, and its other
        // entries, such as viewId 7, stay.
        Assert.Equal("robot", guest.GetAgentsInRoom()["bot1"]);
        var agents = (Hashtable)headset.Client.CurrentRoom.CustomProperties["agents"];
        Assert.Equal(7, ((Hashtable)agents["bot1"])["viewId"]);
    }

    [Fact]
    public void AgentCommands_ReachTheHeadset_DeployOnAnAnchorAsCode24()
    {
        var guest = Guest("agents");
        var headset = new Headset("agents");

        guest.DeployAgent("bot1", "robot", "idle", 1, "anchor1", 1, 2, 3, 0, 0, 0, 1);
        guest.DeployAgent("bot2", "robot", "idle", 1, "", 1, 2, 3, 0, 0, 0, 1);
        guest.MoveAgent("bot1", 4, 5, 6, 0, 0, 0, 1);
        guest.DestroyAgent("bot2");
        guest.AgentLookAt("bot1", "p1", AnimationMode.EyesAndHead);
        guest.PlayAudioAndMusclesInAgent("voice", "wave", "bot1", 0.5f);
        // A deploy with an anchor goes as code 24. The deploy of bot2, with an empty anchor, goes
        // as code 0, and Single shows it did not also go as 24.
        Assert.Equal("anchor1", Last(headset, 24)["anchorId"]);
        Assert.Equal("bot2", Last(headset, 0)["agentId"]);
        Assert.Single(headset.Received(24));
        // Move is code 14, destroy is 2, look-at is the constant 25 with the enum sent as its int,
        // and the audio-and-muscle playback is 16.
        Assert.Equal(4f, Last(headset, 14)["positionx"]);
        Assert.Equal("bot2", Last(headset, 2)["agentId"]);
        Assert.Equal((int)AnimationMode.EyesAndHead, Last(headset, InRoomEventData.SetAgentLookAt)["lookAtMethod"]);
        Assert.Equal("wave", Last(headset, 16)["recordedMuscle"]);
    }

    [Fact]
    public void SceneCommands_ReachTheHeadset()
    {
        var guest = Guest("scene");
        var headset = new Headset("scene");

        // Colour and intensity both go under code 5, so lights[0] is the colour and lights[1] the
        // intensity.
        guest.SetLight("sun", 1, 0.5f, 0, 1, 2);
        guest.SetLightIntensity("sun", 0.3f);
        guest.SpawnButtonBoard("anchor1", "board1", new[] { "b1", "b2" });
        // Waiting for the button board, which is raised last, is enough before code 5 is read,
        // because each client gets its events in the order they were raised.
        Assert.Equal(new[] { "b1", "b2" }, Last(headset, 26)["buttonIds"]);
        var lights = headset.Received(5).Cast<Hashtable>().ToArray();
        Assert.Equal(0.5f, lights[0]["green"]);
        Assert.Equal(2f, lights[0]["fadeTime"]);
        Assert.Equal(0.3f, lights[1]["intensity"]);
    }

    [Fact]
    public void SetNewHRTF_ReachesTheHeadset()
    {
        var guest = Guest("hrtf");
        var headset = new Headset("hrtf");

        guest.SetNewHRTF("p1", "wide");
        Assert.Equal("wide", Last(headset, 13)["hrtfName"]);
    }

    [Fact]
    public void RecordingCommands_ReachAHeadsetThatJoinsLater()
    {
        var guest = Guest("record");
        // All five commands are raised before any headset exists, so only the room cache can
        // deliver them.
        guest.StartAudioRecording();
        guest.StartMuscleRecording();
        guest.StartTrackablesRecording();
        guest.StartRecording();
        guest.StopRecording("take.wav");
        var headset = new Headset("record");

        Assert.Equal("take.wav", Last(headset, 12)["fileName"]);
        Assert.All(new byte[] { 7, 9, 15, 11 }, code => Assert.Single(headset.Received(code)));
    }

    [Fact]
    public void DeployQuestionnaire_ReachesAHeadsetThatJoinsLater()
    {
        var guest = Guest("questionnaire");
        // Raised before the headset joins, so it arrives through the room cache as code 3.
        guest.DeployQuestionnaire("p1", "comfort");
        var headset = new Headset("questionnaire");

        Assert.Equal("comfort", Last(headset, 3)["questionnaire"]);
    }

    [Fact]
    public void PlayTakes_SendAnEmptySubtakeForAFullTake()
    {
        var guest = Guest("takes");
        guest.PlayFullTake("take1");
        guest.PlaySubtake("take1", "s2");
        var headset = new Headset("takes");

        // Waits for both take events, then relies on the cache keeping them in the order they were
        // raised.
        Until(() => headset.Received(23).Length == 2);
        var takes = headset.Received(23).Cast<Hashtable>().ToArray();
        Assert.Equal(("take1", ""), ((string)takes[0]["takeName"], (string)takes[0]["subtakeName"]));
        Assert.Equal("s2", takes[1]["subtakeName"]);
    }

    [Fact]
    public void SendGenericCommand_ReachesTheHeadset()
    {
        var guest = Guest("generic");
        var headset = new Headset("generic");

        guest.SendGenericCommand("reset", "all");
        // Generic commands go as code 100, with the keys of KiinCommandEventData.
        Hashtable command = Last(headset, 100);
        Assert.Equal("reset", command["command"]);
        Assert.Equal("all", command["args"]);
    }

    [Fact]
    public void MasterRole_GoesToTheFirstHeadsetThatJoins_NotToAGuest()
    {
        Guest("master");
        Guest("master");
        var headset = new Headset("master");
        new Headset("master");

        // The two guests are actors 1 and 2 and the headsets are 3 and 4. The master role moves
        // from guest 1 to actor 3, the first headset, and never to actor 2.
        Until(() => Logged().Contains("Master client switched to " + headset.Client.LocalPlayer.UserId));
        Assert.True(headset.Client.LocalPlayer.IsMasterClient);
        Assert.DoesNotContain("Master client switched to " + headset.Client.CurrentRoom.Players[2].UserId, Logged());
    }

    [Fact]
    public void MasterRole_FallingBackToTheGuest_PassesToTheNextHeadsetToJoinOrOneInTheRoom()
    {
        Guest("fallback");
        var first = new Headset("fallback");
        Until(() => first.Client.LocalPlayer.IsMasterClient);
        string guestId = first.Client.CurrentRoom.Players[1].UserId;

        first.Client.OpLeaveRoom(false);
        // When the master headset leaves, the server passes the role to the lowest remaining
        // actor, which is the guest.
        Until(() => Logged().Contains("Master client switched to " + guestId));
        var second = new Headset("fallback");
        Until(() => second.Client.LocalPlayer.IsMasterClient);

        var third = new Headset("fallback");
        second.Client.OpLeaveRoom(false);
        // The second headset leaves while the third is present. The role falls to the guest, actor
        // 1, which must pass it on to the third headset.
        Until(() => third.Client.LocalPlayer.IsMasterClient);
    }

    [Fact]
    public void CachedCommands_ReachALateHeadset_UncachedOnesDoNot()
    {
        var guest = Guest("cache");
        guest.SetNewHRTF("p1", "wide");
        guest.PlayerAvatarSwap("p1", "p2");
        guest.SetLight("sun", 1, 1, 1, 1);
        var headset = new Headset("cache");

        // Waiting for the cached light is enough, because the cached events are handed over during
        // the join. Only one code-5 event arrives, so the avatar swap was not cached, and HRTF,
        // code 13, was not cached either.
        Assert.Equal("sun", Last(headset, 5)["lightName"]);
        Assert.Single(headset.Received(5));
        Assert.Empty(headset.Received(13));
    }

    [Fact]
    public void HarmlessMistakes_ReadAsEmpty()
    {
        // A guest that was never started and never joined lists no players instead of throwing.
        Assert.Empty(new GuestXrHeadless().GetPlayersList());
        var guest = Guest("absent");

        Assert.Empty(guest.GetSceneLights());
        Assert.Empty(guest.GetAudiosFromRoom());
        Assert.Empty(guest.GetMusclesFromRoom());
        Assert.Empty(guest.GetTakesFromRoom());
        Assert.Empty(guest.GetAgentsInRoom());
        var headset = new Headset("absent");
        headset.Client.CurrentRoom.SetCustomProperties(new Hashtable { ["Takes"] = new Hashtable { ["t"] = new Hashtable { ["Id"] = "take1", ["Subtakes"] = new[] { "s1" } } } });
        Assert.Empty(guest.GetSubtakesFromTake("unknown"));
    }

    [Fact]
    public void PlayerWithoutProperties_IsAnEmptyAvatarAndNotAGuest()
    {
        var guest = Guest("bare");
        // This client joins with no custom properties at all, so it has neither a player type nor
        // an avatar.
        var bare = new LoadBalancingClient();
        bare.ConnectUsingSettings(new AppSettings());
        bare.OpJoinOrCreateRoom(new EnterRoomParams { RoomName = "bare", RoomOptions = new RoomOptions() });

        IPlayerInfo info = guest.GetPlayerInfo(bare.LocalPlayer.UserId);
        Assert.Equal("", info.Avatar);
        Assert.False(info.IsGuest);
    }
}
