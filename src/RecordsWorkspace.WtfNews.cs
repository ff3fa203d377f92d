/*
 * Opens the lobby, records and ladder pages from the library, and loads cached workshop news for
 * the "wtf" map in the background. LoadWtfNews lets callers join one shared read task and stores
 * its result in wtfNews.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace SelreRa
{
    internal sealed partial class RecordsWorkspace : Grid
    {
        private async void OpenFixedLobby(string map)
        {
            // Preview mode skips opening the lobby.
            if (!libraryController.LibraryPreview) await libraryController.OpenFixedLobby(map);
        }
        private async void OpenRecordsPage()
        {
            await SelectPageAsync(0);
        }
        private async void OpenLadderPage()
        {
            await SelectPageAsync(1);
        }
        private async void ShowPlatformMessages()
        {
            await OpenPlatformMessages();
        }
        /// <summary>
        /// When force is false, the result is put into the news panel only if the wtf news page is
        /// still showing; cancellation is ignored and other failures are logged.
        /// </summary>
        private async void ReadWtfNews(bool force)
        {
            try
            {
                var result = await LoadWtfNews(force);
                if (!force && !stopped && gameMap == "wtf" && gamePage == GamePage.News && newsLayer != null)
                {
                    var panel = newsLayer.Child as LauncherNotesPanel;
                    if (panel != null) panel.MountInitialContent(result);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Log.Error("library", "wtf_news_unavailable", "WTF news could not be read.", ex);
            }
        }
        private async void UpdateLocalGameMap()
        {
            await libraryController.UpdateLocalGameMap();
        }
        private async void EnsureLibraryNews()
        {
            // This calls ReadWtfNews without awaiting and passes force, so the check at
            // ReadWtfNews' mount step skips the panel and the refreshed news arrives through
            // UpdateGameState.
            if (gameMap == "wtf") ReadWtfNews(true);
            else await libraryController.RefreshLibraryNews();
        }
        private async Task<NotesResult> LoadWtfNews(bool force)
        {
            // In preview mode or after stop, no read is started and the cached wtfNews is
            // returned, which may be null.
            if (libraryController.LibraryPreview || stopped) return wtfNews;
            // A caller joins a read already in flight; an unforced caller takes its result, while
            // a forced caller starts a new read unless another one began during the wait.
            if (wtfNewsRead != null && !wtfNewsRead.IsCompleted)
            {
                var pending = await wtfNewsRead;
                if (!force || stopped) return pending;
                if (wtfNewsRead != null && !wtfNewsRead.IsCompleted) return await wtfNewsRead;
            }
            var token = lifetime.Token;
            var service = new NotesService(new SteamNotesSource("3836640244"),
                new NotesCache(Path.Combine(Preferences.DataDirectory, "workshop-notes-3836640244.json"), "3836640244"),
                () => WorkshopNotes.Now);
            // The lifetime token goes to both Task.Run and Refresh, so cancelling it can fault
            // this await with OperationCanceledException, which ReadWtfNews catches.
            wtfNewsRead = Task.Run(() => service.Refresh(force, token), token);
            var result = await wtfNewsRead;
            // A result that arrives after stop or cancellation is still returned, but it doesn't
            // replace wtfNews or update the game state.
            if (!stopped && !token.IsCancellationRequested)
            {
                wtfNews = result;
                UpdateGameState();
            }
            return result;
        }
    }
}
