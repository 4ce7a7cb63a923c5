/*
 * Declares the guest operations exposed through this interface, which GuestXrHeadless implements:
 * listing players and agents, swapping avatars, deploying and destroying agents, and setting a
 * player's HRTF.
 */
using System.Collections.Generic;

namespace Teldalix.GuestXr.Library
{
    public interface IGuestXrPublicApi
    {
        void PlayerAvatarSwap(string player1, string player2);
        List<PlayerDescription> GetPlayersList();
        IPlayerInfo GetPlayerInfo(string userId);
        Dictionary<string, string> GetAgentsInRoom();
        void DeployAgent(string agentId, string avatarID, string animId, int playbackMode, string anchorId,
            float positionx, float positiony, float positionz,
            float rotationx, float rotationy, float rotationz, float rotationw);
        void DestroyAgent(string agentId);

        void SetNewHRTF(string playerId, string hrtfName);
    }
}
