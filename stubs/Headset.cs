// Stand-in for a headset (a device is not rebuilt): it joins a room over the stand-in Photon server
// as a headset player with an "avatar", services its client on its own thread and keeps every event
// it receives. Its client stays reachable, to raise events and set room properties as a headset does.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Realtime;
using Teldalix.Network.Core;
using Teldalix.Photon.Helpers;

public class Headset
{
    public readonly LoadBalancingClient Client = new LoadBalancingClient();
    private readonly List<EventData> _received = new List<EventData>();

    public Headset(string roomName, string avatar = "headset_avatar")
    {
        Client.NickName = "Headset";
        Client.LocalPlayer.SetCustomProperties(new Hashtable { [PhotonPlayerHelper.PlayerTypeKey] = ApplicationClientType.Headset, ["avatar"] = avatar });
        Client.EventReceived += ev => { lock (_received) _received.Add(ev); };
        Client.ConnectUsingSettings(new AppSettings());
        Client.OpJoinOrCreateRoom(new EnterRoomParams { RoomName = roomName, RoomOptions = new RoomOptions() });
        new Thread(() => { while (true) { Client.Service(); Thread.Sleep(10); } }) { IsBackground = true }.Start();
    }

    /// <summary>The payloads received so far under that event code, oldest first.</summary>
    public object[] Received(byte code)
    {
        lock (_received) return _received.Where(ev => ev.Code == code).Select(ev => ev.CustomData).ToArray();
    }
}
