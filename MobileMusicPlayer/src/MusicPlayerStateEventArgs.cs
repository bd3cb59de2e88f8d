/*
 * Carries the previous and new states for PlayerStateChanged; the PlayerState setter creates it
 * only when the state actually changes.
 */
using System;

namespace MobileMusicPlayer
{
    public class MusicPlayerStateEventArgs : EventArgs
    {
        public MusicPlayerStateEnum OldPlayerState { get; private set; }
        public MusicPlayerStateEnum NewPlayerState { get; private set; }
        public MusicPlayerStateEventArgs(MusicPlayerStateEnum oldPlayerState, MusicPlayerStateEnum newPlayerState)
        {
            OldPlayerState = oldPlayerState;
            NewPlayerState = newPlayerState;
        }
    }
}
