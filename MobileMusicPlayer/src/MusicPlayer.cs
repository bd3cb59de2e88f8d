/*
 * Plays audio from a .NET Stream by pushing it into a BASS user file stream. Play ends any earlier
 * playback, creates the BASS stream with callbacks, then starts a background pump thread. The pump
 * reads chunks, feeds them to BASS, and starts the channel after the first chunk, then waits for
 * the buffered audio to finish. State moves through BUFFERING, PLAYING, STOPPING and STOPPED, and
 * each change raises PlayerStateChanged. Stop only sets STOPPING, which the pump checks in its
 * loops.
 */
using System;
using System.IO;
using System.Threading;
using Un4seen.Bass;

namespace MobileMusicPlayer
{
    public enum MusicPlayerStateEnum
    {
        BUFFERING,
        PLAYING,
        STOPPING,
        STOPPED
    }

    public class MusicPlayer
    {
        public event EventHandler<MusicPlayerStateEventArgs> PlayerStateChanged;
        public event EventHandler<EventArgs> DataBufferigComplete;

        public MusicPlayerStateEnum PlayerState
        {
            get { return _playerState; }
            private set
            {
                // Setting the same state again raises no event.
                if (PlayerState == value)
                    return;

                MusicPlayerStateEnum oldStateEnum = PlayerState;
                _playerState = value;
                // The event runs on whichever thread sets the state, usually the pump thread.
                if (PlayerStateChanged != null)
                    PlayerStateChanged(this, new MusicPlayerStateEventArgs(oldStateEnum, value));
            }
        }

        public bool IsDisposed { get { return _isDisposed; } }

        private const int BUFFER_SIZE = 20480;

        private bool _isDisposed;
        private int _handle;
        private Stream _stream;
        private Thread _playThread;
        // Held so the callbacks outlive Play.
        private BASS_FILEPROCS _fileProcs;
        private int _streamLength;
        private MusicPlayerStateEnum _playerState;

        private bool IsPlaying { get { return PlayerState == MusicPlayerStateEnum.BUFFERING || PlayerState == MusicPlayerStateEnum.PLAYING; } }

        public bool Play(Stream stream)
        {
            return Play(stream, (int)stream.Length);
        }

        public bool Play(Stream stream, int streamLength)
        {
            // Ending the old pump first keeps two threads from feeding handles at once; on the
            // first call _handle is still 0.
            StopAndWait();
            Bass.BASS_StreamFree(_handle);

            this._streamLength = streamLength;

            this._stream = stream;
            _fileProcs = new BASS_FILEPROCS(FileProcUserClose, FileProcUserLength, FileProcUserRead, FileProcUserSeek);
            // In STREAMFILE_BUFFERPUSH mode the pump thread delivers the data through
            // BASS_StreamPutFileData. A 0 handle means failure, and then no pump thread starts.
            _handle = Bass.BASS_StreamCreateFileUser(BASSStreamSystem.STREAMFILE_BUFFERPUSH, BASSFlag.BASS_DEFAULT, _fileProcs, IntPtr.Zero);
            if (_handle == 0)
                return false;

            _playThread = new Thread(this.MusicDataPump);
            _playThread.IsBackground = true;
            _playThread.Start();

            return true;
        }

        public void Stop()
        {
            if (IsPlaying)
            {
                // This only flags the stop; the pump thread sees the new state at its loop checks
                // and finishes on its own.
                PlayerState = MusicPlayerStateEnum.STOPPING;
                if (_handle != 0)
                {
                    Bass.BASS_ChannelStop(_handle);
                }
            }
        }

        // Stops until the old pump ends, even if it is not yet BUFFERING.
        private void StopAndWait()
        {
            Stop();
            // Polls the join every 10 ms; _playThread is never cleared, so once a pump has
            // finished, Join returns at once.
            while (_playThread != null && !_playThread.Join(10))
                Stop();
        }

        private void CloseStream()
        {
            if(_stream != null)
                _stream.Close();
        }

        /// <summary>
        /// Runs on the thread started by Play and reads _stream and _handle from fields, so Play
        /// waits for the previous pump before replacing them.
        /// </summary>
        private void MusicDataPump()
        {
            PlayerState = MusicPlayerStateEnum.BUFFERING;

            bool started = false;

            byte[] buffer = new Byte[BUFFER_SIZE];
            int bytesRead;

            do
            {
                bytesRead = _stream.Read(buffer, 0, buffer.Length);
                // A read of 0 bytes means end of stream, and the loop ends without error.
                if (bytesRead == 0)
                {
                    break;
                }
                // -1 is also the result if the call throws, so exceptions and BASS failures take
                // the same exit.
                int bytesBuffered = -1;
                    
                try
                {
                    bytesBuffered = Bass.BASS_StreamPutFileData(_handle, buffer, bytesRead);
                }
                catch { }

                if (bytesBuffered == -1)
                {
                    Bass.BASS_ErrorGetCode();
                    Stop();
                    CloseStream();
                    PlayerState = MusicPlayerStateEnum.STOPPED;
                    return;
                }

                // Playback starts only once the first chunk is buffered; if BASS_ChannelPlay
                // fails, STOPPING makes the loop exit.
                if (!started)
                {
                    var isPlaying = Bass.BASS_ChannelPlay(_handle, false);
                    started = true;

                    if (isPlaying)
                        PlayerState = MusicPlayerStateEnum.PLAYING;
                    else
                        PlayerState = MusicPlayerStateEnum.STOPPING;
                }

            } while (bytesRead > 0 && IsPlaying);

            CloseStream();

            // After a 500 ms pause, checks every 10 ms until the channel stops on its own or Stop
            // changes the state.
            Thread.Sleep(500);
            while (Bass.BASS_ChannelIsActive(_handle) == BASSActive.BASS_ACTIVE_PLAYING && IsPlaying)
            {// Wait for the buffer to play out
                Thread.Sleep(10);
            }

            Stop();

            // Comes after Stop, so listeners normally see STOPPING and then STOPPED.
            PlayerState = MusicPlayerStateEnum.STOPPED;
        }

        /// <summary>
        /// BASS calls this when it closes the user stream, and it raises the completion event.
        /// </summary>
        private void FileProcUserClose(IntPtr user)
        {
            if(DataBufferigComplete!=null)
                DataBufferigComplete(this, new EventArgs());
        }

        private int FileProcUserLength(IntPtr user)
        {
            // Reports the length passed to Play, not a value measured from the stream.
            return _streamLength;
        }

        /// <summary>
        /// Copies up to length bytes from the managed stream into the BASS buffer through a
        /// temporary array, and returns the count actually read.
        /// </summary>
        private int FileProcUserRead(IntPtr buffer, int length, IntPtr user)
        {
            byte[] file = new byte[length];
            int ret = _stream.Read(file, 0, length);
            System.Runtime.InteropServices.Marshal.Copy(file, 0, buffer, ret);
            return ret;
        }

        private int FileProcUserSeek(long offset, IntPtr user)
        {
            return 0;
        }

        public MusicPlayer()
        {
            _playerState = MusicPlayerStateEnum.STOPPED;
            BassNet.Registration("YOUR_BASSNET_EMAIL", "YOUR_BASSNET_KEY");
            try
            {
                // The -1 device with 44100 Hz is the default output; BASS_ERROR_ALREADY is
                // accepted so a second player can reuse an existing init.
                if (!Bass.BASS_Init(-1, 44100, BASSInit.BASS_DEFAULT, IntPtr.Zero) && Bass.BASS_ErrorGetCode() != BASSError.BASS_ERROR_ALREADY)
                    throw new System.Exception();
            }
            catch (System.Exception)
            {
                // Any failure, including the throw above, comes out as this one exception.
                throw new System.Exception("Failed to initialize BASS");
            }
        }

        ~MusicPlayer()
        {
            _isDisposed = true;
            Dispose();
        }

        public void Dispose()
        {
            _isDisposed = true;
            // Keeps the finalizer from running Dispose again after an explicit call.
            GC.SuppressFinalize(this);
            StopAndWait();

            try
            {
                // BASS_Free releases the shared BASS output, including for other players.
                Bass.BASS_Free();
            }
            catch { }

            CloseStream();
        }
    }
}
