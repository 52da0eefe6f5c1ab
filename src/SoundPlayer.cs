/*
 * Plays one sound file at a time through the Windows MCI string interface, using a fixed alias and
 * flags for the open, playing and paused states. Play records the file and a window, closes any
 * earlier instance, opens the file and starts it with notify, so MCI reports the end of playback
 * to that window's handle. Pause, Resume and Stop send commands to the same alias, and Stop clears
 * all three flags. GetSoundFileDuration stands apart and returns a file's length in whole seconds.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;

namespace TalkMail
{
	public class SoundPlayer
	{
		/// <summary>
		/// Windows message that MCI posts to the notify window when a play sent with notify ends.
		/// </summary>
		public const int MM_MCINOTIFY = 953;

		/// <summary>
		/// Every command names this alias, so one instance drives only one open file.
		/// </summary>
		private string mediaName = "media";
		private string fileName;
		private bool isOpen;
		Window notifyForm;

		private bool isPlaying;
		private bool isPaused;

		public bool IsPlaying { get { return isPlaying; } set { isPlaying = value; } }
		public bool IsPaused { get { return isPaused; } set { isPaused = value; } }

		[DllImport("winmm.dll")]
		private static extern long mciSendString(string command, StringBuilder returnValue, int returnLength, IntPtr winHandle);

		/// <summary>
		/// Close Player
		/// </summary>
		private void ClosePlayer()
		{
			if (isOpen)
			{
				string Command = "Close " + mediaName;
				mciSendString(Command, null, 0, IntPtr.Zero);
				isOpen = false;
				isPlaying = false;
				isPaused = false;
			}
		}

		private void OpenMediaFile()
		{
			if (File.Exists(fileName))
			{
				// Close any already open player instance
				ClosePlayer();

				// Open the requested file. We need to put the filename in quotes in 
				// case it includes spaces.
				string Command = "Open \"" + FileHelper.GetShortPathName(fileName) + "\" type mpegvideo alias " + mediaName;

				mciSendString(Command, null, 0, IntPtr.Zero);
				isOpen = true;
			}
		}

		private void PlayMediaFile()
		{
			if (isOpen)
			{
				string Command;

				Command = "Play " + mediaName + " notify";

				// The handle of the window given to Play is the one that receives the end-of-play
				// notification.
				mciSendString(Command, null, 0, new WindowInteropHelper(notifyForm).Handle);
			}
		}

		public void Pause()
		{
			if (IsPlaying)
			{
				string Command = "Pause " + mediaName;
				isPlaying = false;
				isPaused = true;
				mciSendString(Command, null, 0, new WindowInteropHelper(notifyForm).Handle);
			}
		}

		public void Resume()
		{
			string Command = "Resume " + mediaName;
			isPlaying = true;
			isPaused = false;
			mciSendString(Command, null, 0, new WindowInteropHelper(notifyForm).Handle);
		}

		public void Play(string fileName, Window notifyForm)
		{
			this.fileName = fileName;
			this.notifyForm = notifyForm;
			isPlaying = true;
			OpenMediaFile();
			PlayMediaFile();
		}

		public void Stop()
		{
			ClosePlayer();
		}

		public static int GetSoundFileDuration(string filePath)
		{
			// obtener duración (en segundos) de un sonido
			int ms;
			StringBuilder retAux = new StringBuilder(128);
			string cadena = "status " + FileHelper.GetShortPathName(filePath) + " length";

			try
			{
				mciSendString(cadena, retAux, 128, IntPtr.Zero);
				// A reply that is not a number makes the conversion throw, and the catch turns
				// that into a duration of 0.
				ulong longitud = Convert.ToUInt64(retAux.ToString());
				ms = (int)longitud;
			}
			catch
			{
				ms = 0;
			}

			// Integer division truncates, e.g. a reply of 65432 gives 65 seconds.
			return ms / 1000;
		}
	}
}
