/*
 * Builds immutable snapshots of room players. FromPlayer reads the avatar and is_guest custom
 * properties, falling back to an empty avatar and false when a key is absent, and passes them to
 * the constructor with the player's actor number, nickname and user id.
 */
using System;
using Player = Photon.Realtime.Player;

namespace Teldalix.GuestXr.Library
{
    internal class PlayerInfoBase
    {
        public int ActorNumber { get; }
        
        public string NickName { get; }
        
        public string UserId { get; }
    }
    
    /// <summary>
    /// Class containing the data properties of a player info.
    /// </summary>
    public class PlayerDescription : IPlayerInfo
    {
        public int ActorNumber { get; }
        
        public string NickName { get; }
        
        public string UserId { get; }
        
        public string Avatar { get; }
        
        public bool IsGuest { get; }

        internal static PlayerDescription FromPlayer(Player player)
        {
            string avatar = "";
            if (player.CustomProperties.Contains("avatar"))
            {
                avatar = player.CustomProperties["avatar"] as string;
            }

            bool isGuest = false;
            if (player.CustomProperties.Contains("is_guest"))
            {
                // This unboxing cast throws if is_guest holds a value that is not a bool;
                // StartClient sets it to true for this guest.
                isGuest = (bool)player.CustomProperties["is_guest"];
            }
            
            return new PlayerDescription(player.ActorNumber, player.NickName, player.UserId, avatar, isGuest);
        }

        public PlayerDescription(int actorNumber, string nickName, string userId, string avatar, bool isGuest)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
            UserId = userId;
            Avatar = avatar;
            IsGuest = isGuest;
        }

        /// <summary>
        /// Prints the type name, actor number, nickname and user id, but not Avatar or IsGuest.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}, ActorNumber:{1}, NickName:{2}, UserId:{3}",
                base.ToString(),
                ActorNumber,
                NickName,
                UserId);
        }
    }
}
