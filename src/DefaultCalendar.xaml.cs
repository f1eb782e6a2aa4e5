/*
 * Draws today's year, month, weekday and day into named text blocks and saves the control as a 275
 * by 275 JPEG in isolated storage. DownloadPicture uses it when no usable picture arrives.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.IO.IsolatedStorage;

namespace DrateNor.HumanCalendar.Scheduler
{
    public partial class DefaultCalendar : UserControl
    {
        public DefaultCalendar()
        {
            InitializeComponent();
        }

        void LayoutRoot_Loaded(object sender, RoutedEventArgs e)
        {
            SetDate();

        }

        /// <summary>
        /// The month and weekday names follow the current culture: MMM gives the abbreviated month
        /// and dddd the full weekday.
        /// </summary>
        void SetDate()
        {
            var today = DateTime.Today;

            (FindName("tb_year") as TextBlock).Text = today.Year.ToString();
            (FindName("tb_month") as TextBlock).Text = today.ToString("MMM");
            (FindName("tb_week") as TextBlock).Text = today.ToString("dddd");
            (FindName("tb_date") as TextBlock).Text = today.Day.ToString();


        }

        public void Save(String filename)
        {
            // Called here because a control created only to be saved is never added to the visual
            // tree, so Loaded never fires.
            SetDate();


            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                using (var fileStream = new IsolatedStorageFileStream(filename, System.IO.FileMode.Create, store))
                {
                    // Never shown on screen, so it is laid out here to be drawn at all.
                    Measure(new Size(275, 275));
                    Arrange(new Rect(0, 0, 275, 275));
                    // Saves at the same 275 size with orientation 0 and quality 100.
                    new WriteableBitmap(this, null).SaveJpeg(fileStream, 275, 275, 0, 100);
                }
            }

        }
    }
}
