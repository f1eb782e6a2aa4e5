/*
 * Refreshes a pinned tile picture and a calendar picture at most once per day from a background
 * agent. OnInvoke runs UpdateTile first, then UpdateCalendar unless the "only_tile" setting is
 * true, and calls NotifyComplete from the last callback in that chain. Each update compares a date
 * stored in IsolatedStorageSettings with today. If they differ, it fetches a picture through
 * DownloadPicture, which can fall back to a drawn DefaultCalendar card, then stores today's date
 * and runs its callback. Control moves only through nested callbacks, so the agent reports
 * completion only when the innermost callback runs.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.IO.IsolatedStorage;
using System.Diagnostics;

using System.Net.NetworkInformation;
using Microsoft.Phone.Scheduler;
using Microsoft.Phone.Shell;
using System.Net;
using System.IO;

namespace DrateNor.HumanCalendar.Scheduler {
    public class CalendarUpdater : ScheduledTaskAgent {
        /// <summary>
        /// Settings keys that hold the DateTime.Today of the last successful tile update and the
        /// last successful calendar update.
        /// </summary>
        const string TILE_LAST_UPDATED_DATE = "tile_last_updated_date";
        const string CALENDAR_LAST_UPDATED_DATE = "calendar_last_updated_date";

        /// <summary>
        /// Static, so only the first instance created in the process subscribes the
        /// unhandled-exception handler.
        /// </summary>
        private static volatile bool _classInitialized;

        public CalendarUpdater() {
            if (!_classInitialized) {
                _classInitialized = true;
                // The subscription is posted to the dispatcher rather than made directly in the
                // constructor.
                Deployment.Current.Dispatcher.BeginInvoke(delegate {
                    Application.Current.UnhandledException += new EventHandler<ApplicationUnhandledExceptionEventArgs>(ScheduledAgent_UnhandledException);
                });
            }
        }


        /// <summary>
        /// Marks every unhandled exception as handled so the agent process keeps running, and
        /// breaks into a debugger first when one is attached.
        /// </summary>
        private void ScheduledAgent_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e) {
            if (Debugger.IsAttached) {
                Debugger.Break();
            }
            e.Handled = true;
        }

        protected override void OnInvoke(ScheduledTask task) {
            UpdateTile(() => {
                // A missing "only_tile" key counts as false, so the calendar is updated by
                // default.
                if (!IsolatedStorageSettings.ApplicationSettings.Contains("only_tile") ||
                    !((bool)IsolatedStorageSettings.ApplicationSettings["only_tile"])) {
                    UpdateCalendar(() => {
                        NotifyComplete();
                    });
                }
                else {
                    NotifyComplete();
                }
            });

        }

        /// <summary>
        /// Fetches url into filename in isolated storage. A reply under 1024 bytes, or a failed
        /// request, is replaced by a drawn date card. callback runs once the picture or the card
        /// has been written.
        /// </summary>
        static void DownloadPicture(string url, string filename, Action callback) {
            WebClient wc = new WebClient();

            wc.OpenReadCompleted += (sender, e) => {
                if (e.Error == null) {
                    try {
                        // If drawing or writing throws, the exception is discarded and callback is
                        // not called.
                        if (e.Result.Length < 1024) {
                            new DefaultCalendar().Save(filename);
                        }
                        else {
                            var buffer = new byte[e.Result.Length];
                            e.Result.Read(buffer, 0, buffer.Length);

                            using (var store = IsolatedStorageFile.GetUserStoreForApplication()) {
                                using (var stream = new IsolatedStorageFileStream(filename, FileMode.Create, store)) {
                                    stream.Write(buffer, 0, buffer.Length);
                                }
                            }
                        }
                        if (callback != null) {
                            callback();
                        }
                    }
                    catch {
                    }
                }
                else {
                    new DefaultCalendar().Save(filename);
                    if (callback != null) {
                        callback();
                    }
                }
            };

            // Started on the UI thread, so that OpenReadCompleted, which may draw the card, runs
            // there too.
            Deployment.Current.Dispatcher.BeginInvoke(delegate {
                wc.OpenReadAsync(new Uri(url, UriKind.Absolute));
            });
        }

        public static void UpdateCalendar(Action callback) {
            // The stored value and DateTime.Today are both midnight dates, so they differ only
            // once the day changes: a value stored yesterday triggers a fetch, while one stored
            // earlier today skips it.
            if (!IsolatedStorageSettings.ApplicationSettings.Contains(CALENDAR_LAST_UPDATED_DATE) ||
                !Convert.ToDateTime(IsolatedStorageSettings.ApplicationSettings[CALENDAR_LAST_UPDATED_DATE]).Equals(DateTime.Today)) {
            
                // The local base offset is sent in whole minutes, so UTC+5:30 yields 330 and UTC-5
                // yields -300. BaseUtcOffset ignores daylight saving, so the number stays the same
                // all year.
                var url = "http://api.daypicture.example/3x3/275/" + ((int)TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes) + "/ms.jpg";
                var fileName = "calendar.jpg";

                // The date is recorded only after the picture or the card has been written, so a
                // run whose write fails retries on the next invocation.
                DownloadPicture(url, fileName, () => {
                    try {
                        // Add is used only for a new key and the indexer for an existing one,
                        // because Add throws when the key is already present.
                        if (!IsolatedStorageSettings.ApplicationSettings.Contains(CALENDAR_LAST_UPDATED_DATE)) {
                            IsolatedStorageSettings.ApplicationSettings.Add(CALENDAR_LAST_UPDATED_DATE, DateTime.Today);
                        }
                        else {
                            IsolatedStorageSettings.ApplicationSettings[CALENDAR_LAST_UPDATED_DATE] = DateTime.Today;
                        }
                        IsolatedStorageSettings.ApplicationSettings.Save();

                        if (callback != null) {
                            callback();
                        }
                    }
                    catch {
                    }
                });
            }
            else {
                // Already updated today, so nothing is fetched and the chain continues at once.
                if (callback != null) {
                    callback();
                }
            }
        }

        public static void UpdateTile(Action callback) {


            // Only a tile whose NavigationUri is exactly "/" is updated.
            var tile = ShellTile.ActiveTiles.FirstOrDefault(x => x.NavigationUri.ToString().Equals("/"));

                if (tile != null) {
                    if (!IsolatedStorageSettings.ApplicationSettings.Contains(TILE_LAST_UPDATED_DATE) ||
                        !Convert.ToDateTime(IsolatedStorageSettings.ApplicationSettings[TILE_LAST_UPDATED_DATE]).Equals(DateTime.Today)) {

                        var url = "http://api.daypicture.example/2x2/215/" + ((int)(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes)) + "/ms.jpg";
                        // Tile images read from isolated storage must be under
                        // Shared/ShellContent, which the isostore URI below points to.
                        var fileName = "Shared/ShellContent/tile.jpg";

                        DownloadPicture(url, fileName, () => {
                            try {
                                var tileData = new StandardTileData {
                                    BackgroundImage = new Uri("isostore:/Shared/ShellContent/tile.jpg", UriKind.Absolute),
                                    Count = 0,
                                    Title = "",
                                    BackContent = DateTime.Now.ToString("yyyy-MM-dd ddd"),
                                    BackTitle = "",
                                    BackBackgroundImage = new Uri("Resources/TileBackBackground.png", UriKind.Relative),
                                };

                                tile.Update(tileData);

                                // Today's date is recorded only after tile.Update succeeds, so a
                                // failed update is retried on the next run.
                                if (!IsolatedStorageSettings.ApplicationSettings.Contains(TILE_LAST_UPDATED_DATE)) {
                                    IsolatedStorageSettings.ApplicationSettings.Add(TILE_LAST_UPDATED_DATE, DateTime.Today);
                                }
                                else {
                                    IsolatedStorageSettings.ApplicationSettings[TILE_LAST_UPDATED_DATE] = DateTime.Today;
                                }
                                IsolatedStorageSettings.ApplicationSettings.Save();

                                if (callback != null) {
                                    callback();
                                }
                            }
                            catch {
                            }
                        });
                    }
                    else {
                        if (callback != null) {
                            callback();
                        }
                    }
                }
                else {
                    // With no such tile pinned, the tile step is skipped but the callback still
                    // runs, so the calendar update and completion still happen.
                    if (callback != null) {
                        callback();
                    }
                }
            
        }
    }
}
