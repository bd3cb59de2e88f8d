using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GroovesharkMobile;
using MobileMusicPlayer;
using Xunit;

// One class, run in turn: the audio library is shared, and a player's Dispose or finalizer frees it.
public class Tests
{
    /// <summary>
    /// Only ever grows and is never cleared, so every object added stays reachable until the
    /// process ends.
    /// </summary>
    private static readonly List<object> _alive = new List<object>();

    private static MusicPlayer NewPlayer()
    {
        var player = new MusicPlayer();
        _alive.Add(player);
        return player;
    }

    /// <summary>
    /// Checks the condition every 10 ms and fails the test through Assert once the time limit
    /// passes. DoEvents runs queued UI work between checks.
    /// </summary>
    private static void WaitFor(Func<bool> condition, int seconds)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out");
            Application.DoEvents();
            System.Threading.Thread.Sleep(10);
        }
    }

    [Fact]
    public void PlayReportsEachStateAndCompletesTheData()
    {
        var player = NewPlayer();
        var states = new List<string>();
        int completions = 0;
        // The lock guards the list because these events come from the player's thread while the
        // test thread reads Count.
        player.PlayerStateChanged += (s, e) => { lock (states) states.Add(e.OldPlayerState + ">" + e.NewPlayerState); };
        // Counts completions so the test can assert the data-complete event fires exactly once for
        // one buffer.
        player.DataBufferigComplete += (s, e) => completions++;
        var stream = new MemoryStream(new byte[16000]);

        Assert.True(player.Play(stream));
        WaitFor(() => states.Count == 4, 10);

        Assert.Equal(new[] { "STOPPED>BUFFERING", "BUFFERING>PLAYING", "PLAYING>STOPPING", "STOPPING>STOPPED" }, states);
        Assert.Equal(1, completions);
        // A stream that can no longer be read shows that the player closed its source once all the
        // data had been pushed.
        Assert.False(stream.CanRead);
    }

    [Fact]
    public void StopEndsPlaybackEarly()
    {
        var player = NewPlayer();
        // Twenty seconds of data, so reaching STOPPED within five seconds can only come from Stop.
        player.Play(new MemoryStream(new byte[320000]));
        WaitFor(() => player.PlayerState == MusicPlayerStateEnum.PLAYING, 5);
        var watch = Stopwatch.StartNew();

        player.Stop();
        WaitFor(() => player.PlayerState == MusicPlayerStateEnum.STOPPED, 5);
        Assert.True(watch.Elapsed.TotalSeconds < 5);
    }

    [Fact]
    public void DisposedPlayerRefusesToPlay()
    {
        var player = NewPlayer();
        player.Dispose();
        Assert.False(player.Play(new MemoryStream(new byte[16000])));
    }

    [Fact]
    public void PlayAgainWaitsForTheFirstSongAfterAnOldPlayerIsFinalized()
    {
        ((Action)delegate { new MusicPlayer().Dispose(); })();
        var player = NewPlayer();
        GC.Collect();
        GC.WaitForPendingFinalizers();
        var first = new MemoryStream(new byte[16000]);
        player.Play(first);
        // The second Play must succeed, and the first stream must be closed by then, so the second
        // Play waits until the first buffer has been fully taken.
        Assert.True(player.Play(new MemoryStream(new byte[16000])));
        Assert.False(first.CanRead);
    }

    [Fact]
    public void FormSearchesPlaysAndStops()
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, "Ann - Sunrise.mp3"), new byte[16000]);
        File.WriteAllBytes(Path.Combine(folder, "Bob - Rain.mp3"), new byte[16000]);
        File.WriteAllBytes(Path.Combine(folder, "Sunny - Night.mp3"), new byte[320000]);
        Environment.SetEnvironmentVariable("GROOVESHARK_MUSIC", folder);
        var form = new GSMForm();
        _alive.Add(form);
        form.Show();
        var results = (ListBox)form.Controls["resultsListBox"];
        Control state = form.Controls["stateLabel"];

        form.Controls["searchTextBox"].Text = "SUN";
        ((Button)form.Controls["searchButton"]).PerformClick();
        // "SUN" matches case-insensitively in either the artist or the song name, giving two hits
        // in file-name order; "Bob - Rain" matches neither.
        Assert.Equal(new[] { "Ann - Sunrise", "Sunny - Night" }, results.Items.Cast<object>().Select(i => i.ToString()));

        // Selecting the one-second file plays it through to STOPPED without any help.
        results.SelectedIndex = 0;
        WaitFor(() => state.Text == "PLAYING", 5);
        WaitFor(() => state.Text == "STOPPED", 10);

        // The twenty-second file, which only the Stop button can end within the five-second wait.
        results.SelectedIndex = 1;
        WaitFor(() => state.Text == "PLAYING", 5);
        ((Button)form.Controls["stopButton"]).PerformClick();
        WaitFor(() => state.Text == "STOPPED", 5);
        form.Close();
        Directory.Delete(folder, true);
    }
}
