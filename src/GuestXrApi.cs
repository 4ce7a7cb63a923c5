/*
 * Builds the Hashtable payloads of in-room commands, with one static builder per command, and
 * describes the avatar transform that a headset raises. Each builder copies its arguments into a
 * fresh table keyed by the parameter names exactly as spelled. String keys compare
 * case-sensitively, so "avatarID" in a deploy and "avatarId" in an avatar change are different
 * keys, and a reader must match each one exactly. The deploy builder starts from the move
 * builder's table and adds its own keys, so both commands share the agent and pose keys.
 */
using System.Collections;
using Teldalix.GuestXr.Library;

namespace Teldalix.GuestXr.Api
{
    /// <summary>
    /// One avatar's transform, as a headset raises it with event code 21.
    /// </summary>
    public class AvatarTransformEventData
    {
        /// <summary>
        /// PunEventData.FromData fills these properties by exact name through Convert.ChangeType. A
        /// key that is absent leaves its default, so a payload without RotationX to RotationZ reads
        /// them as 0. A value that cannot convert to float throws.
        /// </summary>
        public string AvatarId { get; set; }
        public float PositionX { get; set; }
        public float PositionY { get; set; }
        public float PositionZ { get; set; }
        public float RotationX { get; set; }
        public float RotationY { get; set; }
        public float RotationZ { get; set; }
        public float RotationW { get; set; }
    }

    /*
     * The payload builders below each return a Hashtable keyed by their parameter names, holding only
     * what Photon can carry, so an enum goes as its int.
     */

    public static class SwapAvatarEventData
    {
        public static Hashtable ToSetPlayerAndAvatarData(string playerId, string agentId, string playerAvatar, string agentAvatar)
        {
            return new Hashtable { ["playerId"] = playerId, ["agentId"] = agentId, ["playerAvatar"] = playerAvatar, ["agentAvatar"] = agentAvatar };
        }
    }

    public static class SpawnButtonBoardEventData
    {
        public static Hashtable ToSetSpawnButtonBoardData(string anchorId, string buttonBoardId, string[] buttonIds)
        {
            // The table holds the caller's array itself, not a copy.
            return new Hashtable { ["anchorId"] = anchorId, ["buttonBoardId"] = buttonBoardId, ["buttonIds"] = buttonIds };
        }
    }

    public static class ChangeAvatarEventData
    {
        public static Hashtable ToSetAvatarData(string playerId, string avatarId)
        {
            return new Hashtable { ["playerId"] = playerId, ["avatarId"] = avatarId };
        }
    }

    public static class DeployAgentEventData
    {
        public static Hashtable ToDeployAgentData(string agentId, string avatarID, string animId, int playbackMode, string anchorId, float positionx, float positiony, float positionz, float rotationx, float rotationy, float rotationz, float rotationw)
        {
            // The move table gives eight entries and four more are added after it. For example,
            // DeployAgent("bot1", "robot", "idle", 0, "", 0, 0, 1, 0, 0, 0, 1) gives twelve
            // entries, with positionz 1, rotationw 1 and anchorId empty.
            Hashtable data = MoveAgentEventData.ToMoveAgentEventData(agentId, positionx, positiony, positionz, rotationx, rotationy, rotationz, rotationw);
            data["avatarID"] = avatarID;
            data["animId"] = animId;
            data["playbackMode"] = playbackMode;
            data["anchorId"] = anchorId;
            return data;
        }
    }

    public static class MoveAgentEventData
    {
        public static Hashtable ToMoveAgentEventData(string agentId, float positionx, float positiony, float positionz, float rotationx, float rotationy, float rotationz, float rotationw)
        {
            return new Hashtable
            {
                ["agentId"] = agentId,
                ["positionx"] = positionx, ["positiony"] = positiony, ["positionz"] = positionz,
                ["rotationx"] = rotationx, ["rotationy"] = rotationy, ["rotationz"] = rotationz, ["rotationw"] = rotationw
            };
        }
    }

    public static class DestroyAgentEventData
    {
        public static Hashtable ToSetAgentData(string agentId)
        {
            return new Hashtable { ["agentId"] = agentId };
        }
    }

    public static class ChangeLightColorEventData
    {
        public static Hashtable ToSetColorData(string lightName, float red, float green, float blue, float alpha, float fadeTime)
        {
            return new Hashtable { ["lightName"] = lightName, ["red"] = red, ["green"] = green, ["blue"] = blue, ["alpha"] = alpha, ["fadeTime"] = fadeTime };
        }
    }

    public static class ChangeLightIntensityEventData
    {
        public static Hashtable ToSetIntensityData(string lightName, float intensity, float fadeTime)
        {
            // The tests see this payload and the colour payload under the same event code, 5, and
            // only their keys differ.
            return new Hashtable { ["lightName"] = lightName, ["intensity"] = intensity, ["fadeTime"] = fadeTime };
        }
    }

    public static class ChangeHrtfEventData
    {
        public static Hashtable ToSetHrtfData(string playerId, string hrtfName)
        {
            return new Hashtable { ["playerId"] = playerId, ["hrtfName"] = hrtfName };
        }
    }

    public static class RecordingEventData
    {
        public static Hashtable ToSetRecordingData(string fileName)
        {
            return new Hashtable { ["fileName"] = fileName };
        }
    }

    public static class AgentLookAtEventData
    {
        public static Hashtable ToSetAgentLookAtData(string agentId, string characterId, AnimationMode lookAtMethod)
        {
            return new Hashtable { ["agentId"] = agentId, ["characterId"] = characterId, ["lookAtMethod"] = (int)lookAtMethod };
        }
    }

    public static class DeployQuestionnaireEventData
    {
        public static Hashtable ToDeployQuestionnaireData(string playerId, string questionnaire)
        {
            return new Hashtable { ["playerId"] = playerId, ["questionnaire"] = questionnaire };
        }
    }

    public static class PlayAudioAndMusclesInAgentEventData
    {
        /// <summary>
        /// This method has the same name as RecordingEventData's builder, so the class tells the
        /// two apart, and their keys differ.
        /// </summary>
        public static Hashtable ToSetRecordingData(string recordedAudio, string recordedMuscle, string botName, float lerpTime)
        {
            return new Hashtable { ["recordedAudio"] = recordedAudio, ["recordedMuscle"] = recordedMuscle, ["botName"] = botName, ["lerpTime"] = lerpTime };
        }
    }

    public static class PlayTakeEventData
    {
        /// <summary>
        /// The tests expect a full take to carry an empty subtakeName.
        /// </summary>
        public static Hashtable ToSetTakeData(string takeName, string subtakeName)
        {
            return new Hashtable { ["takeName"] = takeName, ["subtakeName"] = subtakeName };
        }
    }
}
