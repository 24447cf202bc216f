// Stand-in of the device's sound: SoundPool loads the raw resources and plays them silently.
using System.Collections.Generic;
using Android.Content;
using Android.Content.Res;

namespace Android.Media {
    public enum Stream {
        Music = 3
    }

    public enum AudioContentType {
        Music = 2
    }

    public enum AudioUsageKind {
        Game = 14
    }

    public class AudioAttributes : Java.Lang.Object {
        public class Builder : Java.Lang.Object {
            public Builder SetContentType(AudioContentType contentType) {
                return this;
            }

            public Builder SetUsage(AudioUsageKind usage) {
                return this;
            }

            public AudioAttributes Build() {
                return new AudioAttributes();
            }
        }
    }

    public class SoundPool : Java.Lang.Object {
        private readonly List<string> sounds = new List<string>();
        private int streams;

        public class Builder : Java.Lang.Object {
            /// <summary>
            /// The limit is ignored here; Android's pool stops or skips a stream once this many are
            /// playing.
            /// </summary>
            public Builder SetMaxStreams(int maxStreams) {
                return this;
            }

            public Builder SetAudioAttributes(AudioAttributes attributes) {
                return this;
            }

            public SoundPool Build() {
                return new SoundPool();
            }
        }

        /** Loads a raw resource; returns its sound id (from 1). */
        public int Load(Context context, int resId, int priority) {
            lock (sounds) {
                sounds.Add(Resources.FindFile("raw", Resources.Name(resId, "raw")));
                return sounds.Count;
            }
        }

        /** Plays a loaded sound (silently); returns its stream id, or 0 when the sound is not loaded. */
        public int Play(int soundID, float leftVolume, float rightVolume, int priority, int loop, float rate) {
            lock (sounds) {
                return soundID >= 1 && soundID <= sounds.Count ? ++streams : 0;
            }
        }

        public void Stop(int streamID) {
        }

        /** Releases the loaded sounds: the pool plays none of them any more. */
        public void Release() {
            lock (sounds) {
                sounds.Clear();
            }
        }

        public void AutoPause() {
        }

        public void AutoResume() {
        }
    }
}
