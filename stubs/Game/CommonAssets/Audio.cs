// Stand-in for the game's assembly (Assembly-CSharp): CommonAssets.Scripts.Audio, the movement
// states that select a player's step sound bank. Only the members the ArenaMapPort client calls.
namespace CommonAssets.Scripts.Audio
{
    public enum EAudioMovementState { Walk, Run }
}
