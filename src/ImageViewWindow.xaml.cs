/*
 * Shows one picture file in a window sized from the image's pixel width, and closes when the
 * picture is clicked; any load failure is swallowed and leaves the window empty.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TalkMail
{
    /// <summary>
    /// Interaction logic for ImageViewWindow.xaml
    /// </summary>
    public partial class ImageViewWindow : Window
    {
        private string _imagePath;
        
        public ImageViewWindow(string imgPath)
        {
            InitializeComponent();
            
            _imagePath = imgPath;
            LoadImage();
        }

        private void LoadImage()
        {
            try
            {
                Image img = new Image();
                BitmapImage bmpImg = new BitmapImage();
                bmpImg.BeginInit();
                // A relative path makes this Uri constructor throw, which the empty catch hides.
                bmpImg.UriSource = new Uri(_imagePath, UriKind.Absolute);
                // OnLoad decodes the whole image during EndInit, so the file is not held open
                // afterwards.
                bmpImg.CacheOption = BitmapCacheOption.OnLoad;
                bmpImg.EndInit();
                img.Source = bmpImg;
                img.Stretch = Stretch.Uniform;
                img.ToolTip = "Click to close";
                img.MouseUp += (sender, e) =>
                {
                    this.Close();
                };

                // The window height is the scaled image height plus the tool-window caption
                // height.
                int captionHeight = System.Windows.Forms.SystemInformation.ToolWindowCaptionHeight;
                float multiplier = GetSizeMultiplier(bmpImg.PixelWidth);
                this.Height = (bmpImg.PixelHeight * multiplier) + captionHeight;
                this.Width = bmpImg.PixelWidth * multiplier;
              
                this.sp.Children.Add(img);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Small images are enlarged and large ones shrunk: 150 px wide gives 2 (300), 250 gives
        /// 1.5 (375), 800 gives .7 (560), 1200 gives .5 (600).
        /// </summary>
        private float GetSizeMultiplier(int pixelWidth)
        {
            float multiplier = 1.0f;

            if (pixelWidth < 200)
            {
                multiplier = 2f;
            }
            else if (pixelWidth >= 200 && pixelWidth < 300)
            {
                multiplier = 1.5f;
            }
            else if ((pixelWidth >= 300) && (pixelWidth < 600))
            {
                multiplier = 1f;
            }
            else if ((pixelWidth >= 600) && (pixelWidth < 1000))
            {
                multiplier = .7f;
            }
            else // (pixelWidth >= 1000)
            {
                multiplier = .5f;
            }

            return multiplier;
        }
    }
}
