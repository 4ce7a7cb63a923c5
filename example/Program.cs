// Joins a room as a guest beside a stand-in headset, reads what the headset shares and sends it two
// commands.
using System;
using System.Collections;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Realtime;
using Teldalix.GuestXr.Library;

var guest = new GuestXrHeadless();
guest.StartClient("example-app", "1.0");
guest.JoinRoom("example-room", 4);
var headset = new Headset("example-room", "robot");

// Sent with default options, so the event is not cached and reaches only players already in the
// room. RotationX, RotationY and RotationZ are left out.
headset.Client.OpRaiseEvent(21, new Hashtable { ["AvatarId"] = "robot", ["PositionX"] = 1f, ["PositionY"] = 1.6f, ["PositionZ"] = -2f, ["RotationW"] = 1f },
    RaiseEventOptions.Default, SendOptions.SendReliable);
// Events reach the guest only on a later service pass, so this polls until the transform has
// arrived.
while (guest.GetTransformData("robot") == null)
{
    Thread.Sleep(50);
}

foreach (PlayerDescription player in guest.GetPlayersList())
{
    Console.WriteLine("player: " + player + ", avatar:" + player.Avatar + ", guest:" + player.IsGuest);
}
var transform = guest.GetTransformData("robot");
Console.WriteLine($"transform of robot: {transform.PositionX}, {transform.PositionY}, {transform.PositionZ}");

guest.SetLight("sun", 1f, 0.8f, 0.6f, 1f, 2f);
guest.DeployAgent("bot1", "robot", "idle", 0, "", 0f, 0f, 1f, 0f, 0f, 0f, 1f);
// Waits for code 0, the code under which the tests show an agent arriving when it is deployed with
// an empty anchor.
while (headset.Received(0).Length == 0)
{
    Thread.Sleep(50);
}
foreach (byte code in new byte[] { 5, 0 })
{
    foreach (Hashtable payload in headset.Received(code))
    {
        Console.Write("headset received " + code + ":");
        foreach (DictionaryEntry entry in payload)
        {
            Console.Write(" " + entry.Key + "=" + entry.Value);
        }
        Console.WriteLine();
    }
}

guest.LeaveRoom();
guest.StopClient();
