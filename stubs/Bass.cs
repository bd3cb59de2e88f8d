// Stand-in for Un4seen.Bass (BASS.NET and its sound device), which cannot be had here. It keeps the
// books of push streams (bytes taken, play time at 16000 bytes a second) but decodes and sounds nothing.
using System;
using System.Collections.Generic;

namespace Un4seen.Bass
{
    public enum BASSStreamSystem { STREAMFILE_BUFFERPUSH }
    public enum BASSFlag { BASS_DEFAULT }
    public enum BASSInit { BASS_DEFAULT }
    public enum BASSActive { BASS_ACTIVE_STOPPED, BASS_ACTIVE_PLAYING }
    public enum BASSError { BASS_OK, BASS_ERROR_HANDLE, BASS_ERROR_INIT, BASS_ERROR_ALREADY }

    public delegate void FILECLOSEPROC(IntPtr user);
    public delegate int FILELENPROC(IntPtr user);
    public delegate int FILEREADPROC(IntPtr buffer, int length, IntPtr user);
    public delegate int FILESEEKPROC(long offset, IntPtr user);

    public class BASS_FILEPROCS
    {
        public FILECLOSEPROC close;
        public FILELENPROC length;
        public FILEREADPROC read;
        public FILESEEKPROC seek;

        public BASS_FILEPROCS(FILECLOSEPROC closeCallback, FILELENPROC lengthCallback, FILEREADPROC readCallback, FILESEEKPROC seekCallback)
        {
            close = closeCallback;
            length = lengthCallback;
            read = readCallback;
            seek = seekCallback;
        }
    }

    public static class BassNet
    {
        // Takes no key: the stand-in always runs unregistered.
        public static void Registration(string email, string key)
        {
        }
    }

    public static class Bass
    {
        private const double BYTES_PER_SECOND = 16000;

        private class Channel
        {
            public BASS_FILEPROCS Procs;
            public long Length;
            public long Pushed;
            public bool Playing;
            public DateTime PlayedAt;
        }

        private static readonly object _lock = new object();
        // Null while the library is not initialised.
        private static Dictionary<int, Channel> _channels;
        private static int _lastHandle;
        private static BASSError _error;

        private static bool Fail(BASSError error)
        {
            _error = error;
            return false;
        }

        private static Channel Find(int handle)
        {
            Channel channel = null;
            if (_channels == null || !_channels.TryGetValue(handle, out channel))
                Fail(BASSError.BASS_ERROR_HANDLE);
            return channel;
        }

        public static bool BASS_Init(int device, int freq, BASSInit flags, IntPtr win)
        {
            lock (_lock)
            {
                if (_channels != null)
                    return Fail(BASSError.BASS_ERROR_ALREADY);
                _channels = new Dictionary<int, Channel>();
                return true;
            }
        }

        public static bool BASS_Free()
        {
            lock (_lock)
            {
                if (_channels == null)
                    return Fail(BASSError.BASS_ERROR_INIT);
                _channels = null;
                return true;
            }
        }

        public static int BASS_StreamCreateFileUser(BASSStreamSystem system, BASSFlag flags, BASS_FILEPROCS procs, IntPtr user)
        {
            lock (_lock)
            {
                if (_channels == null)
                {
                    Fail(BASSError.BASS_ERROR_INIT);
                    return 0;
                }
                _channels[++_lastHandle] = new Channel { Procs = procs, Length = procs.length(user) };
                return _lastHandle;
            }
        }

        public static bool BASS_StreamFree(int handle)
        {
            lock (_lock)
                return Find(handle) != null && _channels.Remove(handle);
        }

        public static int BASS_StreamPutFileData(int handle, byte[] buffer, int length)
        {
            Channel channel;
            bool complete;
            lock (_lock)
            {
                channel = Find(handle);
                if (channel == null)
                    return -1;
                // The close callback runs once, when the pushed bytes first reach the length taken
                // at creation, and never from BASS_StreamFree. BASS instead calls it when the
                // stream is freed.
                complete = channel.Pushed < channel.Length && channel.Pushed + length >= channel.Length;
                channel.Pushed += length;
            }
            if (complete)
                channel.Procs.close(IntPtr.Zero);
            return length;
        }

        public static bool BASS_ChannelPlay(int handle, bool restart)
        {
            lock (_lock)
            {
                Channel channel = Find(handle);
                if (channel == null)
                    return false;
                channel.Playing = true;
                channel.PlayedAt = DateTime.UtcNow;
                return true;
            }
        }

        public static bool BASS_ChannelStop(int handle)
        {
            lock (_lock)
            {
                Channel channel = Find(handle);
                if (channel == null)
                    return false;
                channel.Playing = false;
                return true;
            }
        }

        public static BASSActive BASS_ChannelIsActive(int handle)
        {
            lock (_lock)
            {
                Channel channel = Find(handle);
                // Gives only stopped or playing: a playing stream whose pushed bytes have run out
                // reports stopped here, where BASS would report it stalled.
                if (channel != null && channel.Playing && (DateTime.UtcNow - channel.PlayedAt).TotalSeconds < channel.Pushed / BYTES_PER_SECOND)
                    return BASSActive.BASS_ACTIVE_PLAYING;
                return BASSActive.BASS_ACTIVE_STOPPED;
            }
        }

        public static BASSError BASS_ErrorGetCode()
        {
            // Keeps the last failure through later successful calls and across threads, whereas
            // BASS reports the most recent call on the calling thread.
            return _error;
        }
    }
}
