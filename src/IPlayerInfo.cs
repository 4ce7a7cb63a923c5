/*
 * Read-only view of a player, with its avatar and guest flag, as GetPlayerInfo returns.
 */
namespace Teldalix.GuestXr.Library
{
    public interface IPlayerInfo
    {
        int ActorNumber { get; }
        
        string NickName { get; }
        
        string UserId { get; }
        
        string Avatar { get; }
        
        bool IsGuest { get; }
    }
}
