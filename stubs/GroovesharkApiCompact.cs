// Stand-in for GroovesharkApiCompact, the music service's client library, and for the service itself:
// the catalogue is the folder named by GROOVESHARK_MUSIC, one "Artist - Song.mp3" file a song.
using System;
using System.Collections.Generic;
using System.IO;

namespace GroovesharkApiCompact {
    public class GroovesharkSearchResponseItem {
        public string ArtistName { get; private set; }
        public string SongName { get; private set; }
        public string StreamUrl { get; private set; }
        public GroovesharkSearchResponseItem(string artistName, string songName, string streamUrl) {
            ArtistName = artistName;
            SongName = songName;
            StreamUrl = streamUrl;
        }
        public override string ToString() {
            return ArtistName + " - " + SongName;
        }
    }

    public class GroovesharkClient {
        public List<GroovesharkSearchResponseItem> Search(string query) {
            var items = new List<GroovesharkSearchResponseItem>();
            string[] files = Directory.GetFiles(Environment.GetEnvironmentVariable("GROOVESHARK_MUSIC"));
            Array.Sort(files);
            foreach (string file in files) {
                string[] names = Path.GetFileNameWithoutExtension(file).Split(new[] { " - " }, 2, StringSplitOptions.None);
                if (names.Length == 2 && (Matches(names[0], query) || Matches(names[1], query)))
                    items.Add(new GroovesharkSearchResponseItem(names[0], names[1], new Uri(file).AbsoluteUri));
            }
            return items;
        }
        private static bool Matches(string name, string query) {
            return name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
