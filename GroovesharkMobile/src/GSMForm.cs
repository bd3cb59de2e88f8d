/*
 * A small Windows Forms window that searches a music catalogue by text, lists the hits and streams
 * the chosen hit into a MusicPlayer. The Search button fills the list from
 * GroovesharkClient.Search. A change of selection raises SearchResponseItemClicked, and the form
 * subscribes to that event itself, so choosing a hit opens a web request for its StreamUrl and
 * hands the response stream and its length to the player. Player state changes are shown in a
 * label, and closing the form unhooks and disposes the player.
 */
using System;
using System.Drawing;
using System.Net;
using System.Windows.Forms;
using GroovesharkApiCompact;
using MobileMusicPlayer;

namespace GroovesharkMobile {
    public class GSMForm : Form {
        /// <summary>
        /// Raised when the selection lands on a search hit. The constructor subscribes the form's
        /// own playback handler first, so outside handlers run after playback has started.
        /// </summary>
        public event EventHandler<SearchResponseItemClickedEventArgs> SearchResponseItemClicked;

        private readonly GroovesharkClient _client = new GroovesharkClient();
        private readonly MusicPlayer _musicPlayer = new MusicPlayer();
        /// <summary>
        /// The Name values are the keys that Controls["..."] lookups use, so renaming one breaks
        /// any code that finds the control by name.
        /// </summary>
        private readonly TextBox _searchTextBox = new TextBox { Name = "searchTextBox", Bounds = new Rectangle(5, 5, 150, 20) };
        private readonly ListBox _resultsListBox = new ListBox { Name = "resultsListBox", Bounds = new Rectangle(5, 35, 230, 200) };
        private readonly Label _stateLabel = new Label { Name = "stateLabel", Bounds = new Rectangle(5, 245, 150, 20) };

        public GSMForm() {
            Text = "Grooveshark Mobile";
            ClientSize = new Size(240, 275);
            var searchButton = new Button { Name = "searchButton", Text = "Search", Bounds = new Rectangle(160, 5, 75, 23) };
            var stopButton = new Button { Name = "stopButton", Text = "Stop", Bounds = new Rectangle(160, 240, 75, 23) };
            searchButton.Click += delegate {
                _resultsListBox.Items.Clear();
                // The search runs synchronously on the UI thread and replaces the whole list.
                _resultsListBox.Items.AddRange(_client.Search(_searchTextBox.Text).ToArray());
            };
            stopButton.Click += delegate { _musicPlayer.Stop(); };
            _resultsListBox.SelectedIndexChanged += delegate {
                var item = _resultsListBox.SelectedItem as GroovesharkSearchResponseItem;
                // Any change that leaves nothing selected, such as clearing the list for a new
                // search, makes the as-cast give null, and this check keeps that from starting
                // playback.
                if (item != null && SearchResponseItemClicked != null)
                    SearchResponseItemClicked(this, new SearchResponseItemClickedEventArgs(item));
            };
            SearchResponseItemClicked += OnSearchResponseItemClicked;
            _musicPlayer.PlayerStateChanged += OnPlayerStateChanged;
            // Shows the starting state, since no change event has fired yet.
            _stateLabel.Text = _musicPlayer.PlayerState.ToString();
            Controls.AddRange(new Control[] { _searchTextBox, searchButton, _resultsListBox, _stateLabel, stopButton });
        }

        private void OnSearchResponseItemClicked(object sender, SearchResponseItemClickedEventArgs e) {
            // GetResponse blocks the UI thread until the response headers arrive.
            WebResponse response = WebRequest.Create(e.SearchResponseItem.StreamUrl).GetResponse();
            // ContentLength is a long, narrowed to int for Play; it is -1 when the server sends no
            // length.
            _musicPlayer.Play(response.GetResponseStream(), (int)response.ContentLength);
        }

        // Raised on the player's pump thread: BeginInvoke so that thread never waits on the UI.
        private void OnPlayerStateChanged(object sender, MusicPlayerStateEventArgs e) {
            BeginInvoke(new MethodInvoker(delegate { _stateLabel.Text = e.NewPlayerState.ToString(); }));
        }

        protected override void OnClosed(EventArgs e) {
            // Unhooking before Dispose keeps state events raised during disposal from calling
            // BeginInvoke on a form whose window is going away.
            _musicPlayer.PlayerStateChanged -= OnPlayerStateChanged;
            _musicPlayer.Dispose();
            base.OnClosed(e);
        }
    }
}
