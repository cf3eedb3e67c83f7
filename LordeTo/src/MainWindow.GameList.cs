/*
 * Loads the games JSON through ConfigManager into _games, stores the first server's game_mo in
 * GlobalData, and redraws GameCardsPanel with one page of cards. LoadGames parses the same JSON
 * twice: once as dynamic to check for the games and servers keys, and once as GameList to get the
 * typed list. UpdateGameCards reads _games and currentPage, and adds an add-game card when the
 * page has spare room. LoadGameImage turns a relative path into a frozen bitmap, or null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Newtonsoft.Json;
using LordeTo;
using LordeTo.Models;
using ZXing;
using ZXing.Common;

namespace LordeTo
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Loads the games JSON into the game list and reads the first server's game_mo into GlobalData.GameMo.
        /// </summary>
        private void LoadGames()
        {
            try
            {
                string json = ConfigManager.ReadGamesJson();
                var data = JsonConvert.DeserializeObject<dynamic>(json);

                if (data == null || data.games == null)
                {
                    _games = new List<Game>();
                    return;
                }

                var gameList = JsonConvert.DeserializeObject<GameList>(json);
                _games = gameList.games;

                if (data.servers != null && data.servers.Count > 0)
                {
                    // Only the first server's game_mo is read; if this cast throws, the catch
                    // below replaces the list that was just loaded with an empty one.
                    GlobalData.Instance.GameMo = (int)data.servers[0].game_mo;
                }

                UpdateGameCards();
            }
            catch (Exception)
            {
                // A parse failure leaves an empty list without redrawing the panel.
                _games = new List<Game>();
            }
        }

        private BitmapImage LoadGameImage(string relativeImagePath)
        {
            try
            {
                string fullPath = ConfigManager.GetImagePath(relativeImagePath);
                if (File.Exists(fullPath))
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad reads the whole image during EndInit, so the stream can be closed
                    // right after, and Freeze lets the bitmap be used from other threads.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;

                    using (var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read))
                    {
                        bitmap.StreamSource = stream;
                        bitmap.EndInit();
                    }

                    bitmap.Freeze();
                    return bitmap;
                }
            }
            catch (Exception)
            {
            }

            // A missing file and a failed load both return null.
            return null;
        }

        private void UpdateGameCards()
        {
            var gameCardsPanel = this.FindName("GameCardsPanel") as WrapPanel;

            if (gameCardsPanel == null)
            {
                return;
            }

            gameCardsPanel.Children.Clear();

            if (_games == null)
            {
                return;
            }

            // Pages count from 1: if GAMES_PER_PAGE were 8, page 2 would skip 8 games and show the
            // ninth through the sixteenth.
            int startIndex = (currentPage - 1) * GAMES_PER_PAGE;
            var gamesToShow = _games.Skip(startIndex).Take(GAMES_PER_PAGE).ToList();

            foreach (var game in gamesToShow)
            {
                var card = CreateGameCard(game);
                gameCardsPanel.Children.Add(card);
            }

            // A full page gets no add card, and a page past the last game shows only the add card.
            if (gamesToShow.Count < GAMES_PER_PAGE)
            {
                var addCard = CreateAddGameCard();
                gameCardsPanel.Children.Add(addCard);
            }
        }
    }
}
